/*
 * Reads and writes discussion topics stored in T_PLM_STD_TOPIC, each belonging to a communicate
 * ID. The list and pinned-topic queries turn stored rows into TopicModel. They encode the
 * annotation bytes as the picture type, a comma and base64, format the create time, attach the
 * latest reply from ReplyManager and add the creator's name from CloudHubUserManager. Saves and
 * updates go through the inherited NewObject, Load, Save and UpdateOrSave. Pinning is kept in the
 * ISTOP flag; SetTopicTop clears it on the subject's pinned topics and sets it on one topic inside
 * one transaction.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Manager;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.Common.Framework;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace Kingdee.K3.PLM.OpenApi.FileService.Manager
{
    public class TopicManager : AbstractManager
    {
        public static TopicManager Instance
        {
            get
            {
                return SingletonBuilder<TopicManager>.Instance;
            }
        }

        /// <summary>
        /// The form ID that the inherited object methods of AbstractManager use for topics.
        /// </summary>
        public override string FormId
        {
            get { return "PLM_STD_Topic"; }
        }
        /// <summary>
        /// 获取话题列表
        /// </summary>
        /// <param name="communicateID"></param>
        /// <returns></returns>
        public List<TopicModel> GetTopicList(PLMContext ctx, long communicateID, int start,int end,ref int count)
        {
            List<TopicModel> list = new List<TopicModel>();

            // Rows are numbered by create time, oldest first, and both bounds are exclusive. For
            // example, start 0 and end 11 return rows 1 to 10, which is a page of ten.
            string strSql = string.Format("select * from (select row_number()over(order by FCREATETIME) rownumber,a.* from T_PLM_STD_TOPIC a where Fcommunicateid = {0}) as t where rownumber>{1} and rownumber<{2}",communicateID,start,end) ;

            List<DynamicObject> objs = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, strSql).ToList();
            List<JoinUserModel> cusers = new List<JoinUserModel>();
            // The array is sized to the page, so slot i holds the creator open ID of the i-th
            // topic added to list.
            string[] arrCreateUserOpenId = new string[objs.Count];
            var i = 0;
            foreach (DynamicObject obj in objs)
            {
                var topic = new TopicModel()
                {
                    ID = obj["FID"] == null ? "" : obj["FID"].ToString(),
                    annotation = obj["FAnnotation"] == null || obj["FPICTYPE"] == null ? "" : obj["FPICTYPE"] + "," + Convert.ToBase64String((byte[])obj["FAnnotation"]),
                    content = obj["FContent"] == null ? "" : obj["FContent"].ToString(),
                    createTime = obj["FCreateTime"] == null ? "" : Convert.ToDateTime(obj["FCreateTime"]).ToString("yyyy-MM-dd HH:mm:ss"),
                    createUserOpenId = obj["FCreatUserOpenID"] == null ? "" : obj["FCreatUserOpenID"].ToString(),
                    isTop = obj["FIsTop"] == null ? 0 : int.Parse(obj["FIsTop"].ToString()),
                    title = obj["FTitle"] == null ? "" : obj["FTitle"].ToString()
                };
                // Makes one ReplyManager call per topic on the page.
                topic.latestReply = ReplyManager.Instance.GetLatestReply(ctx, Convert.ToInt64(topic.ID));

                list.Add(topic);
                arrCreateUserOpenId[i] = topic.createUserOpenId;
                i++;
            }
            // An empty page skips the name lookup. Otherwise all creator open IDs go to the
            // service in one batched call.
            if (objs.Count > 0)
            {
                cusers = CloudHubUserManager.Instance.GetCreatUserName(ctx, arrCreateUserOpenId);
                // Each item writes only its own createUsername and only reads the shared cusers
                // list, so items can run in parallel. A creator not returned by the service gets
                // an empty name, and for duplicate open IDs the first match is used.
                list.AsParallel()
                .WithDegreeOfParallelism(Math.Max(1, Environment.ProcessorCount - 1))
                .ForAll(item =>
                {
                    JoinUserModel creator = cusers.FirstOrDefault(t => t.userOpenId == item.createUserOpenId);
                    item.createUsername = creator == null ? "" : creator.userName;
                });
            }
            // The total counts every topic of the subject regardless of paging, so callers can
            // compute page numbers from count.
            string strSqlCount = string.Format("select count(*) as count FROM T_PLM_STD_TOPIC where Fcommunicateid = {0}", communicateID);


            List<DynamicObject> objsCount = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, strSqlCount).ToList();
            if (objsCount.Count > 0)
            {
                count =int.Parse ( objsCount[0]["count"].ToString());
            }
           
            return list;
        }

        /// <summary>
        /// 话题保存
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="title">标题</param>
        /// <param name="content">内容</param>
        /// <param name="annotation">标注</param>
        /// <param name="createUserOpenID">创建人openId</param>
        /// <param name="communicateID">沟通主题id</param>

        /// <returns></returns>
        public DynamicObject SaveTopic(PLMContext ctx, string title, string content, byte[] annotation, string createUserOpenID, long communicateID, int type, string picType)
        {
            //保存话题到话题表
            var topic = NewObject(ctx);
            // NewObject supplies an empty topic; the fields below are the only ones this method
            // fills before saving.
            topic["Title"] = title;
            topic["Content"] = content;
            topic["Annotation"] = annotation;
            topic["PICTYPE"] = picType;
            topic["CreatUserOpenID"] = createUserOpenID;
            // Sets the key of the communicate reference, linking the topic to its subject.
            topic["CommunicateID_id"] = communicateID;
            topic["CREATETIME"] = PLMDateTime.GetNow(ctx);
            // The type argument is stored as the ISTOP flag as given; no other topic of the
            // subject is changed here.
            topic["ISTOP"] = type;
            var topicSave = Instance.Save(ctx, topic);
            return topicSave;
        }

        /// <summary>
        /// 话题修改
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="title">标题</param>
        /// <param name="content">内容</param>
        /// <param name="annotation">标注</param>
        /// <param name="id">话题ID</param>

        /// <returns></returns>
        public DynamicObject UpdateTopic(PLMContext ctx, string title, string content, byte[] annotation, long id, string picType)
        {
            //保存话题到话题表
            var topic = Instance.Load(ctx, new object[] { id })[0];
            // Loads the one topic by ID and overwrites title, content, annotation and picture
            // type, while creator, subject and create time stay as stored.
            topic["Title"] = title;
            topic["Content"] = content;
            topic["Annotation"] = annotation;
            topic["PICTYPE"] = picType;
            // An update always leaves the topic pinned, whatever its flag was before.
            topic["ISTOP"] = 1;
            var topicSave = Instance.UpdateOrSave(ctx, topic);
            return topicSave;
        }

        /// <summary>
        /// 话题置顶
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="topicId">话题ID</param>
        /// <returns></returns>
        public bool SetTopicTop(PLMContext ctx, long communicateID, long topicId, ref string err)
        {
            try
            {
                // The using declaration disposes the scope when the method exits, and the writes
                // below are kept only if Complete runs first.
                using var scope = new KDTransactionScope(TransactionScopeOption.Required);
                // Step one unpins every topic of this subject that is currently pinned, so the
                // target ends up as the pinned topic.
                var objects = Instance.Load(ctx, " FCOMMUNICATEID=" + communicateID + " AND FISTOP = 1", QueryLimitedType.NoLimit);

                if (objects.Length > 0)
                {
                    foreach (DynamicObject doj in objects)
                    {
                        doj["IsTop"] = 0;
                        Instance.UpdateOrSave(ctx, doj);
                    }
                }

                // Filtering by both subject and ID means a topic ID from another subject is not
                // found and leads to the false branch.
                var topicObjs = Instance.Load(ctx, " FCOMMUNICATEID = " + communicateID + " AND FID = "+ topicId +" ", QueryLimitedType.NoLimit);

                if (topicObjs.Length > 0)
                {
                    foreach (DynamicObject doj in topicObjs)
                    {
                        doj["IsTop"] = 1;
                        Instance.UpdateOrSave(ctx, doj);
                    }
                }
                else
                {
                    // The previously pinned topics were unpinned above; leaving without Complete
                    // rolls that back, so they stay pinned.
                    err = ResManager.LoadKDString("查找话题失败！", "0034086000016136", SubSystemType.BOS, new object[0]);
                    return false;
                }
                scope.Complete();
                return true;
            }
            catch (Exception ex)
            {
                // Failures are reported through err and false instead of being thrown.
                err = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// 根据沟通主题获取问题总数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="communicateID"></param>
        /// <returns></returns>
        public int GetReplyTotleByCommunicateID(PLMContext ctx, long communicateID)
        {
            // Adds ReplyManager's reply count for each topic of the subject, one query per topic.
            // A subject with no topics gives 0.
            int totle = 0;
            var objitems = Instance.Load(ctx, "FCOMMUNICATEID=" + communicateID, QueryLimitedType.NoLimit);
            foreach (var obj in objitems)
            {
                totle += ReplyManager.Instance.GetReplyTotleByTopicID(ctx, Convert.ToInt64(obj["ID"]));
            }
            return totle;
        }
        /// <summary>
        /// 根据沟通主题ID获取置顶的话题
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public TopicModel GetTopTopic(PLMContext ctx, long communicateID)
        {
            // If several topics are pinned, each loop pass overwrites the model, so the last
            // loaded one wins. If none are pinned, the fields stay unset and Convert.ToInt64 turns
            // the null ID into 0 for the reply lookup.
            var topic = new TopicModel();
            var objitems = Instance.Load(ctx, "FCOMMUNICATEID=" + communicateID + " AND FISTOP = 1", QueryLimitedType.NoLimit);
            foreach (var item in objitems)
            {
                topic.ID = item["ID"] == null ? "" : item["ID"].ToString();
                topic.annotation = item["Annotation"] == null || item["PICTYPE"] == null ? "" : item["PICTYPE"] + "," + Convert.ToBase64String((byte[])item["Annotation"]);
                topic.content = item["Content"] == null ? "" : item["Content"].ToString();
                topic.createTime = item["CreateTime"] == null ? "" : Convert.ToDateTime(item["CreateTime"]).ToString("yyyy-MM-dd HH:mm:ss");
                topic.createUserOpenId = item["CreatUserOpenID"] == null ? "" : item["CreatUserOpenID"].ToString();
                topic.isTop = item["IsTop"] == null ? 0 : int.Parse(item["IsTop"].ToString());
                topic.title = item["Title"] == null ? "" : item["Title"].ToString();
            }
            topic.createUsername = CloudHubUserManager.Instance.GetCreatUserName(ctx, topic.createUserOpenId);
            topic.latestReply = ReplyManager.Instance.GetLatestReply(ctx, Convert.ToInt64(topic.ID));
            return topic;
        }
    }
}
