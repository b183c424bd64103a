/*
 * Lists a user's communicate records one page at a time and returns them as JSON. ExcuteRequest
 * requires userOpenId and takes optional page and pageCount, which default to 1 and 5. It turns
 * these into a start and end line and asks a new CommunicateManager for that slice, which also
 * reports the total count through a ref argument. The list and total go into a
 * ReturnCommunicateModel in ReturnModel.data. ExcuteRequest serializes the result itself, so
 * DoAction only passes the string on.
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
    public class GetCommunicateListAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            string returnResult = string.Empty;
            // If an exception escapes ExcuteRequest's own catch, for example when postParams is
            // null, it is discarded here and the caller gets an empty string instead of JSON.
            try
            {
                returnResult = ExcuteRequest(ctx, postParams);
            }
            catch (Exception ex)
            {   
            }
            return returnResult;
        }

        public string ExcuteRequest(PLMContext ctx, Dictionary<string, object> postParams)
        {
            ReturnModel returnModel = new ReturnModel();
            returnModel.code = 0;
            returnModel.msg = "OK！";
            if (!postParams.ContainsKey(FileServiceParamKey.userOpenId))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    List<CommunicateModel> communicates = new List<CommunicateModel>();

                    string userOpenId = postParams[FileServiceParamKey.userOpenId].ToString();

                    int page = 1;
                    int pageCount = 5;

                    if (postParams.ContainsKey(FileServiceParamKey.page))
                    {
                        // int.Parse throws on non-numeric text such as "two", and the catch below
                        // reports it as code 1 with the exception text.
                        page = int.Parse(postParams[FileServiceParamKey.page].ToString());
                    }
                    if (postParams.ContainsKey(FileServiceParamKey.pageCount))
                    {
                        pageCount = int.Parse(postParams[FileServiceParamKey.pageCount].ToString());
                    }
                    if (!string.IsNullOrWhiteSpace(userOpenId))
                    {
                        int totalCount = 0;
                        // Worked example: page 2 with pageCount 5 gives startLine 5 and endLine
                        // 11, and page 1 gives 0 and 6. Both bounds go to the manager as they are,
                        // with no check that page or pageCount is positive.
                        int startLine = (page - 1) * pageCount;
                        int endLine = page * pageCount + 1;

                        // totalCount starts at 0 and afterwards holds whatever the manager writes
                        // back through ref.
                        communicates = new CommunicateManager().GetCommunicateList(ctx, userOpenId, startLine, endLine, ref totalCount);
                        
                        ReturnCommunicateModel returnCommunicateModel = new ReturnCommunicateModel() { totalCount = totalCount, communicates = communicates };
                        returnModel.data = returnCommunicateModel;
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
            
            return KDObjectConverter.SerializeObject(returnModel);
        }
    }
}
