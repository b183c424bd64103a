/*
 * Pins a topic in a communication thread and returns one page of the thread's topics.
 * ExcuteRequest reads communicateId, topicId and optional paging values, and calls
 * TopicManager.SetTopicTop. It then fetches the page with GetTopicList and wraps it, with the
 * total count, in a ReturnTopicModel inside a serialized ReturnModel. The list is fetched even
 * when pinning fails.
 */
using System;
using System.Collections.Generic;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.BOS.Resource;
using Kingdee.BOS.JSON;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;
namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class SetTopicTopAppAction : HandlerHelper.IProductAppAction
    {
        /// <summary>
        /// Exceptions that escape ExcuteRequest are swallowed, and an empty string is returned.
        /// </summary>
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            string msg = string.Empty;

            try
            {
                msg = ExcuteRequest(ctx, postParams);
            }
            catch
            {

            }
            return msg;
        }
        /// <summary>
        /// 主题置顶
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="postParams"></param>
        /// <returns></returns>
        public string ExcuteRequest(PLMContext ctx, Dictionary<string, object> postParams)
        {
            ReturnModel result = new ReturnModel();
            result.code = 0;
            result.msg = "OK！";
            if (!postParams.ContainsKey("communicateId") || !postParams.ContainsKey("topicId"))
            {
                result.code = 1;
                result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    List<TopicModel> topics = new List<TopicModel>();
                    string communicateId = postParams["communicateId"].ToString();
                    string topicId = postParams["topicId"].ToString();


                    // Paging defaults to page 1 with 5 topics per page. A page or pageCount that
                    // is not an integer throws in int.Parse and is reported by the catch.
                    int currPage = 1;
                    int pageCount = 5;
                    if (postParams.ContainsKey("page"))
                    {
                        currPage = int.Parse(postParams["page"].ToString());
                    }
                    if (postParams.ContainsKey("pageCount"))
                    {
                        pageCount = int.Parse(postParams["pageCount"].ToString());
                    }

                    if (!string.IsNullOrWhiteSpace(communicateId) && !string.IsNullOrWhiteSpace(topicId))
                    {
                        string msg = "";
                        // On failure, code and msg take the manager's message, but execution
                        // continues, so the page is still attached as data.
                        if ((new TopicManager()).SetTopicTop(ctx, Convert.ToInt64(communicateId), Convert.ToInt64(topicId), ref msg) == false)
                        {
                            result.code = 1;
                            result.msg = msg;
                        }



                        int totalCount = 0;
                        // Example: page 2 with pageCount 5 gives start 5 and end 11. The bounds
                        // are passed as computed, and totalCount is filled through the ref
                        // argument.
                        int start = (currPage - 1) * pageCount;
                        int end = currPage * pageCount + 1;
                        topics = (new TopicManager()).GetTopicList(ctx, Convert.ToInt64(communicateId),start, end, ref totalCount);

                        ReturnTopicModel returnTopicModel = new ReturnTopicModel()
                        {
                            totalCount = totalCount,
                            topics = topics
                        };
                        result.data = returnTopicModel;
                    }
                    else
                    {
                        result.code = 1;
                        result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
                    }
                }
                catch (Exception ex)
                {
                    result.code = 1;
                    // Exceptions, including IDs that fail Convert.ToInt64, return code 1 with the
                    // full exception text.
                    result.msg = ex.ToString();
                }

            }
            return KDObjectConverter.SerializeObject(result);
        }
    }
}
