/*
 * Reads and writes replies to discussion topics. The base-manager calls Load, Save, Delete and
 * NewObject are used under the reply form ID, and PLMDBUtils runs raw SQL for paging and counting.
 * GetReplyList pages replies by creation time, then resolves each author's display name in one
 * batch through CloudHubUserManager and fills it in in parallel. DeleteReply and SaveReply both
 * return a result instead of throwing for business rules: delete reports failure through a
 * localized err message, and save returns the stored reply as a ReplyModel. Times are formatted as
 * yyyy-MM-dd HH:mm:ss throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Manager;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.PLM.OpenApi.FileService.Manager
{
    public class ReplyManager : AbstractManager
    {
        public static ReplyManager Instance
        {
            get { return Kingdee.K3.PLM.Common.Framework.SingletonBuilder<ReplyManager>.Instance; }
        }

        /// <summary>
        /// Reply form ID for the base manager; each Instance.Load, Save and Delete call in this
        /// class acts on objects of this form.
        /// </summary>
        public override string FormId
        {
            get { return "PLM_STD_Reply"; }
        }

        /// <summary>
        /// 获取话题最新回复时间
        /// </summary>
        public string GetLatestReply(PLMContext ctx, long topicID)
        {
            // Sorts by creation time descending so the first element is the newest reply.
            DynamicObject[] dos = Instance.Load(ctx, "FTOPICID=" + topicID + " order by fcreatetime DESC");
            // A topic with no replies yields an empty string rather than a time.
            if (dos.Length <= 0)
            {
                return "";
            }
            if (dos[0]["CREATETIME"] != null)
            {
                DateTime time = Convert.ToDateTime(dos[0]["CREATETIME"]);
                return time.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                // When the newest reply has no stored creation time, the current time from
                // PLMDateTime is returned instead, so callers always get a formatted string once a
                // reply exists.
                return PLMDateTime.GetNow(ctx).ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>
        /// 获取话题回复数量
        /// </summary>
        public int GetReplyTotleByTopicID(PLMContext ctx, long topicID)
        {
            // Loads every reply of the topic to count them, so the cost grows with the reply
            // count.
            DynamicObject[] dos = Instance.Load(ctx, "FTOPICID=" + topicID);
            return dos.Length;
        }

        public List<ReplyModel> GetReplyList(PLMContext ctx, long topicID, int start, int end, ref int count)
        {
            List<ReplyModel> list = new List<ReplyModel>();
            #region db查询
            // Paging bounds are exclusive, as in the product list. For example, start=10 and
            // end=21 returns the 11th through 20th replies, oldest first.
            string sql = string.Format(@"select * from (select row_number()over(order by FCREATETIME) rownumber,a.* from T_PLM_STD_Reply a where FTOPICID = {0}) as t where rownumber>{1} and rownumber<{2}", topicID, start, end);
            var listreply = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sql).ToList();
            #endregion
            List<JoinUserModel> cusers = new List<JoinUserModel>();
            #region 使用目标列表的子线程读取回复发表人昵称

            // openIds runs in the same order as list, one slot per reply, so duplicate authors
            // appear more than once in the batch passed to GetCreatUserName.
            string[] openIds = new string[listreply.Count];
            int i = 0;
            foreach (DynamicObject t in listreply)
            {
                ReplyModel model = new ReplyModel()
                {
                    FID = t["FID"] == null ? "" : t["FID"].ToString(),
                    FMASTERID = t["FMasterID"] == null ? "" : t["FMasterID"].ToString(),
                    parentId = t["FParentId"] == null ? "" : t["FParentId"].ToString(),
                    pic = t["FPic"] == null || t["FPICTYPE"]==null ? "" : t["FPICTYPE"]+","+ Convert.ToBase64String((byte[])t["FPic"]),
                    topicId = t["FTopicID"] == null ? "" : t["FTopicID"].ToString(),
                    content = t["FContent"] == null ? "" : t["FContent"].ToString(),
                    createTime = t["FCreateTime"] == null ? "" : Convert.ToDateTime(t["FCreateTime"]).ToString("yyyy-MM-dd HH:mm:ss"),
                    createUserOpenId = t["FCreatUserOpenID"] == null ? "" : t["FCreatUserOpenID"].ToString()
                };
                list.Add(model);
                openIds[i] = model.createUserOpenId;
                i++;
            }
            // Skips the user lookup when the page is empty, so CloudHubUserManager is never called
            // with an empty ID array.
            if (listreply.Count > 0)
            {
                cusers = CloudHubUserManager.Instance.GetCreatUserName(ctx, openIds);
                // Uses one core fewer than the machine has, but never fewer than one; on 8
                // processors the degree is 7. Each delegate writes only its own item's
                // createUserName and only reads cusers, so the items need no locking.
                ParallelQuery<ReplyModel> query = list.AsParallel().WithDegreeOfParallelism(Math.Max(1, Environment.ProcessorCount - 1));
                query.ForAll(delegate (ReplyModel item)
                {
                    // An author with no matching user record gets an empty name rather than null.
                    JoinUserModel user = cusers.FirstOrDefault(t => t.userOpenId == item.createUserOpenId);
                    item.createUserName = user == null ? "" : user.userName;
                });
            }
            #endregion
            #region db查询余量
            // Counts all replies of the topic, independent of the page bounds.
            string sqlCount = string.Format(@"select count(*) as count FROM T_PLM_STD_Reply where FTOPICID = {0}", topicID);
            var listCount = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sqlCount).ToList();
            if (listCount.Count > 0)
            {
                count = int.Parse(listCount[0]["count"].ToString());
            } 
            #endregion
            return list;
        }

        /// <param name="userOpenId">回复人身份ID</param>
        public bool DeleteReply(PLMContext ctx, long replyID, string userOpenId, ref string err)
        {
            // The reference check runs before the existence check, so an ID that is referenced but
            // not found reports the reference message.
            DynamicObject[] dos = Instance.Load(ctx, "FParentId=" + replyID);
            if (dos.Length > 0)
            {
                err = ResManager.LoadKDString("当前回复已被引用，无法删除。", "0034086000016133", SubSystemType.PLM);
                return false;
            }
            DynamicObject[] dosData = Instance.Load(ctx, "FID=" + replyID);
            if (dosData.Length <= 0)
            {
                err = ResManager.LoadKDString("回复不存在或已经删除。", "0034086000016134", SubSystemType.PLM);
                return false;
            }
            // Compares the stored creator open ID with the caller's as exact, case-sensitive
            // strings.
            if (dosData[0]["CreatUserOpenID"].ToString() != userOpenId)
            {
                err = ResManager.LoadKDString("非回复人，无法删除。", "0034086000016135", SubSystemType.PLM);
                return false;
            }
            Instance.Delete(ctx, dosData[0]["ID"]);
            return true;
        }

        /// <param name="replyUserOpenId">回复人身份ID</param>
        public ReplyModel SaveReply(PLMContext ctx, string replyUserOpenId, byte[] pic, string content, string parentId, long topicID, string picType)
        {
            ReplyModel model = new ReplyModel();
            DynamicObject newobj = NewObject(ctx);
            newobj["CONTENT"] = content;
            newobj["Pic"] = pic;
            newobj["PicType"] = picType;
            newobj["CreatUserOpenID"] = replyUserOpenId;
            // A blank or whitespace-only parentId is stored as 0; any other value must parse as a
            // long, or Convert.ToInt64 throws.
            newobj["ParentId_Id"] = string.IsNullOrWhiteSpace(parentId) ? 0 : Convert.ToInt64(parentId);
            newobj["CREATETIME"] = PLMDateTime.GetNow(ctx);
            newobj["TopicID_Id"] = topicID;
            DynamicObject savedObj = Instance.Save(ctx, newobj);
            model.FID = savedObj["ID"] == null ? "" : savedObj["ID"].ToString();
            model.FMASTERID = savedObj["MsterID"] == null ? "" : savedObj["MsterID"].ToString();
            model.createTime = savedObj["CreateTime"] == null ? "" : Convert.ToDateTime(savedObj["CreateTime"]).ToString("yyyy-MM-dd HH:mm:ss");
            model.createUserOpenId = savedObj["CreatUserOpenID"] == null ? "" : savedObj["CreatUserOpenID"].ToString();
            model.content = savedObj["Content"] == null ? "" : savedObj["Content"].ToString();
            model.parentId = savedObj["ParentId_Id"] == null ? "" : savedObj["ParentId_Id"].ToString();
            // As in GetReplyList, pic is "type,base64" only when both the bytes and the type are
            // present; otherwise it is empty.
            model.pic = savedObj["Pic"] == null || savedObj["PICTYPE"]== null ? "" : savedObj["PICTYPE"] + "," + Convert.ToBase64String((byte[])savedObj["Pic"]);
            model.topicId = savedObj["TopicID_Id"] == null ? "" : savedObj["TopicID_Id"].ToString();

            return model;
        }
    }
}
