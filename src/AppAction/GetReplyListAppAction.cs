/*
 * Returns the replies of one topic a page at a time as JSON. ExcuteRequest requires topicId and
 * reads optional page and pageCount, which default to 1 and 5. It computes start and end lines and
 * fetches that slice through the shared ReplyManager.Instance, which also reports the total count
 * via ref. The replies and total are wrapped in a ReturnReplyModel in ReturnModel.data and
 * serialized by ExcuteRequest, and DoAction forwards the string.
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
    public class GetReplyListAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            // This remains empty if an exception escapes ExcuteRequest, since the catch here
            // discards it.
            string returnResult = string.Empty;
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
            ReturnModel returnModel = new ReturnModel { code = 0, msg = "OK！" };
            if (!postParams.ContainsKey(FileServiceParamKey.topicId))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    List<ReplyModel> replys = new List<ReplyModel>();

                    // A null value under topicId throws on ToString, and the catch below reports
                    // it as code 1.
                    string topicId = postParams[FileServiceParamKey.topicId].ToString();

                    int page = 1;
                    int pageCount = 5;

                    if (postParams.ContainsKey(FileServiceParamKey.page))
                    {
                        // Non-numeric page text makes int.Parse throw, which ends the request with
                        // code 1 before topicId is checked for blanks.
                        page = int.Parse(postParams[FileServiceParamKey.page].ToString());
                    }
                    if (postParams.ContainsKey(FileServiceParamKey.pageCount))
                    {
                        pageCount = int.Parse(postParams[FileServiceParamKey.pageCount].ToString());
                    }
                    if (!string.IsNullOrWhiteSpace(topicId))
                    {
                        int totalCount = 0;
                        int startLine = (page - 1) * pageCount;
                        // Example: page 2 with pageCount 5 gives startLine 5 and endLine 11, which
                        // are passed on unchanged.
                        int endLine = page * pageCount + 1;

                        // Convert.ToInt64 throws for a non-numeric topicId, which the catch turns
                        // into code 1. totalCount holds what the manager writes through ref.
                        replys = ReplyManager.Instance.GetReplyList(ctx, Convert.ToInt64(topicId), startLine, endLine, ref totalCount);

                        ReturnReplyModel returnReplyModel = new ReturnReplyModel() { totalCount = totalCount, replys = replys };
                        returnModel.data = returnReplyModel;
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
