/*
 * Handles a delete request for a reply: DoAction calls ExcuteRequest and serializes the
 * ReturnModel it gets back into a JSON string. ExcuteRequest checks that the "replyId" and
 * userOpenId parameters are both present and not blank, converts replyId to a long and asks
 * ReplyManager.Instance.DeleteReply to remove it for that user. Code 0 with "OK！" marks success.
 * Code 1 carries the localized parameter error, the manager's message or the exception text.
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
    public class DeleteTopicAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            // If ExcuteRequest throws, the assignment below never happens, so this fresh model is
            // the one that receives the error code and exception text.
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
            if (!postParams.ContainsKey("replyId") || !postParams.ContainsKey(FileServiceParamKey.userOpenId))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    // ToString throws on a null value stored under the key, and the catch below
                    // reports that as code 1.
                    string replyId = postParams["replyId"].ToString();
                    string userOpenId = postParams[FileServiceParamKey.userOpenId].ToString();
                    if (!string.IsNullOrWhiteSpace(replyId) && !string.IsNullOrWhiteSpace(userOpenId))
                    {
                        string msg = "";
                        // Convert.ToInt64 throws FormatException for non-numeric text such as
                        // "12a", which the catch reports as code 1 with the exception text.
                        // DeleteReply signals failure by returning false and fills msg with the
                        // reason, which is passed to the caller unchanged.
                        if(ReplyManager.Instance.DeleteReply(ctx, Convert.ToInt64(replyId), userOpenId, ref msg))
                        {
                            returnModel.code = 0;
                            returnModel.msg = "OK！";
                        }
                        else
                        {
                            returnModel.code = 1;
                            returnModel.msg = msg;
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
