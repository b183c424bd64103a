/*
 * Returns the detail of one communicate record as JSON. DoAction wraps ExcuteRequest, which reads
 * the communicateId parameter, converts it to a long and loads the record through a new
 * CommunicateManager into ReturnModel.data. The model starts as success (code 0, "OK！"). It
 * switches to code 1 when the key is missing, the value is blank, or loading throws.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.BOS.JSON;
using Kingdee.K3.PLM.OpenApi.FileService.Common;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Newtonsoft.Json;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;

namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class GetCommunicateDetailAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            ReturnModel returnModel = new ReturnModel();
            try
            {
                returnModel = ExcuteRequest(ctx, postParams);
            }
            catch (Exception ex)
            {
                returnModel.code = 1;
                returnModel.msg = ex.ToString();
            }
            return KDObjectConverter.SerializeObject(returnModel);
        }

        public ReturnModel ExcuteRequest(PLMContext ctx, Dictionary<string, object> postParams)
        {
            // Success is the default here, and every failure path below overwrites both code and
            // msg. Data is left unset on failure.
            ReturnModel returnModel = new ReturnModel();
            returnModel.code = 0;
            returnModel.msg = "OK！";
            string communicateId = "";
            if (!postParams.ContainsKey(FileServiceParamKey.communicateId))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    communicateId = postParams[FileServiceParamKey.communicateId].ToString();
                    // This empty model never reaches the response: it is replaced by the manager's
                    // result, and on a blank id data is not assigned at all.
                    CommunicateModel cm = new CommunicateModel();
                    if (!string.IsNullOrWhiteSpace(communicateId))
                    {
                        // A non-numeric id makes Convert.ToInt64 throw, which is caught below as
                        // code 1. Whatever GetCommunicateDetail returns is stored as data without
                        // a null check.
                        cm = new CommunicateManager().GetCommunicateDetail(ctx, Convert.ToInt64(communicateId));
                        returnModel.data = cm;
                    }
                    else
                    {
                        returnModel.code = 1;
                        returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
                    }
                }
                catch (Exception ex)
                {
                    returnModel.code = 1;
                    returnModel.msg = ex.ToString();
                }
            }
            
            return returnModel;
        }
    }
}
