/*
 * Resolves a user from a ticket and returns that user as JSON. DoAction calls ExcuteRequest and
 * serializes the ReturnModel it returns. ExcuteRequest requires a non-blank ticket parameter and
 * passes it to CloudHubUserManager.Instance.GetUserInfo. A null user means failure, reported as
 * code 1 with the message the manager wrote through ref. Otherwise the user goes into data with
 * code 0.
 */
using System;
using System.Collections.Generic;
using Kingdee.K3.PLM.OpenApi.FileService.Common;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Newtonsoft.Json;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;
using Kingdee.BOS.JSON;


namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class GetUserInfoAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            // This model is only used when ExcuteRequest throws, in which case it receives code 1
            // and the exception text.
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
            ReturnModel returnModel = new ReturnModel();
            if (!postParams.ContainsKey(FileServiceParamKey.ticket))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    string msg = "";
                    // This placeholder is replaced by the manager's result, so it never reaches
                    // the response.
                    CurrentUser cu = new CurrentUser();
                    string ticket = postParams[FileServiceParamKey.ticket].ToString();
                    if (!string.IsNullOrWhiteSpace(ticket))
                    {
                        cu = CloudHubUserManager.Instance.GetUserInfo(ctx, ticket, ref msg);
                        // GetUserInfo reports failure by returning null and explaining why in msg,
                        // which is passed on unchanged.
                        if (cu == null)
                        {
                            returnModel.code = 1;
                            returnModel.msg = msg;
                        }
                        else
                        {
                            // The success path sets code and data but leaves msg at the model's
                            // default.
                            returnModel.code = 0;
                            returnModel.data = cu;
                        }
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
