/*
 * Returns the topics of one communicate record page by page as JSON. ExcuteRequest requires
 * communicateId and reads optional page and pageCount, which default to 1 and 5. It derives start
 * and end lines and asks a new TopicManager for that slice and the total count. Topics and total
 * go into a ReturnTopicModel in ReturnModel.data, and ExcuteRequest serializes the model. DoAction
 * passes the string through, or returns an empty string when an exception escapes.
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
    public class GetTopicListAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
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
            // The model starts as success. Each failure branch below sets code 1 and a message,
            // and data is only set on success.
            ReturnModel returnModel = new ReturnModel();
            returnModel.code = 0;
            returnModel.msg = "OK！";
            if (!postParams.ContainsKey(FileServiceParamKey.communicateId))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    List<TopicModel> topics = new List<TopicModel>();

                    string communicateId = postParams[FileServiceParamKey.communicateId].ToString();

                    int page = 1;
                    int pageCount = 5;

                    if (postParams.ContainsKey(FileServiceParamKey.page))
                    {
                        // int.Parse throws on text that is not a whole number, and the catch
                        // reports it as code 1.
                        page = int.Parse(postParams[FileServiceParamKey.page].ToString());
                    }
                    if (postParams.ContainsKey(FileServiceParamKey.pageCount))
                    {
                        pageCount = int.Parse(postParams[FileServiceParamKey.pageCount].ToString());
                    }
                    if (!string.IsNullOrWhiteSpace(communicateId))
                    {
                        int totalCount = 0;
                        int startLine = (page - 1) * pageCount;
                        // For page 4 and pageCount 5 this yields startLine 15 and endLine 21. Zero
                        // or negative inputs are not rejected here.
                        int endLine = page * pageCount + 1;

                        // A non-numeric communicateId throws in Convert.ToInt64 before the call,
                        // and the catch below reports it. totalCount is filled by the manager
                        // through ref.
                        topics = new TopicManager().GetTopicList(ctx, Convert.ToInt64(communicateId), startLine, endLine, ref totalCount);
                        
                        ReturnTopicModel returnTopicModel = new ReturnTopicModel() { totalCount = totalCount, topics = topics };
                        returnModel.data = returnTopicModel;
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
