/*
 * Reads and updates communication records of form PLM_STD_COMMUNICATE and turns them into
 * CommunicateModel objects. GetCommunicateList and GetCommunicateDetail fill a model from one
 * record, then add the reply total and top topic from TopicManager and the product name from
 * ProductManager. They also add participant profiles by passing JoinUserManager's open ids to
 * CloudHubUserManager.GetPerson. The list pages rows by creation time and returns a total through
 * a ref count. SaveCommunicate creates a record with state 1, and SetCommunicateOver sets state 0
 * only for the creator.
 */
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Manager;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.Common.Framework;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.XT.Open.Model;
using Kingdee.XT.Open.Result;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.K3.PLM.OpenApi.FileService.Manager
{
    public class CommunicateManager : AbstractManager
    {
        public override string FormId
        {
            get
            {
                return "PLM_STD_COMMUNICATE";
            }
        }

        public static CommunicateManager Instance
        {
            get
            {
                // The shared instance comes from SingletonBuilder, and methods below call Save and
                // Load through it even from instance code.
                return SingletonBuilder<CommunicateManager>.Instance;
            }
        }


        /// <summary>
        /// 根据创建人openid查出相应的沟通列表
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="CreatUserOpenId">创建人OpenId</param>
        /// <param name="start">分页开始</param>
        /// <param name="end">分页结束</param>
        /// <param name="count">沟通总数</param>
        /// <returns>沟通列表</returns>
        public List<CommunicateModel> GetCommunicateList(PLMContext ctx, string CreatUserOpenId, int start, int end, ref int count)
        {
            List<CommunicateModel> cmlist = new List<CommunicateModel>();
            // Single quotes are doubled because the value is spliced into SQL string literals,
            // e.g. "o'b" becomes "o''b". A null id stays null, and string.Format renders it as an
            // empty string.
            string safeOpenId = CreatUserOpenId == null ? null : CreatUserOpenId.Replace("'", "''");
            // This selects communications the user created or joined, numbered 1 upward by
            // FCREATETIME. Both bounds are exclusive, so start 0 and end 11 return rows 1 to 10.
            string creatUserCommunicateSql = string.Format("select * from (select row_number()over(order by FCREATETIME) rownumber,c.* from T_PLM_STD_COMMUNICATE c  where c.FCreatUserOpenId = '{0}' or c.fid in(select Fcommunicateid from T_PLM_STD_JoinUser where Fuseropenid = '{0}')) as t where rownumber>{1} and rownumber<{2}",
                safeOpenId, start, end);
            List<DynamicObject> creatUserCommunicatelist = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, creatUserCommunicateSql).ToList();
            List<JoinUserModel> cusers = new List<JoinUserModel>();

            // openIds is filled in the same order as cmlist so that creator names can be fetched
            // in one batch after the loop.
            string[] openIds = new string[creatUserCommunicatelist.Count];
            int i = 0;
            foreach (DynamicObject item in creatUserCommunicatelist)
            {
                // Null columns get defaults: the current time for createTime, empty strings for
                // ids, and state 0. A non-numeric FState makes int.Parse throw.
                CommunicateModel cm = new CommunicateModel()
                {
                    createTime = item["FCreateTime"] == null ? PLMDateTime.GetNow(ctx).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToDateTime(item["FCreateTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"),
                    createUserOpenId = item["FCreatUserOpenID"] == null ? string.Empty : item["FCreatUserOpenID"].ToString(),
                    state = item["FState"] == null ? 0 : int.Parse(item["FState"].ToString()),
                    FID = item["FID"] == null ? "" : item["FID"].ToString(),
                    FMasterID = item["FMasterID"] == null ? "" : item["FMasterID"].ToString(),
                    productId = item["FProductId"] == null ? "" : item["FProductId"].ToString()
                };
                openIds[i] = cm.createUserOpenId;
                i++;

                // Each record triggers separate topic, product, participant and person lookups, so
                // a page of n rows costs several calls per row. An empty FID or productId makes
                // Convert.ToInt64 throw, and nothing in this method catches it.
                cm.total = new TopicManager().GetReplyTotleByCommunicateID(ctx, Convert.ToInt64(cm.FID));
                cm.currentTopic = new TopicManager().GetTopTopic(ctx, Convert.ToInt64(cm.FID));

                ProductModel product = new ProductManager().GetProductDetail(ctx, Convert.ToInt64(cm.productId));
                if (product != null && product.extend != null)
                {
                    cm.title = string.IsNullOrWhiteSpace(product.extend.name) ? "" : product.extend.name; //商品标题
                }
                List<String> joinUserOpenIds = new JoinUserManager().GetJoinUser(ctx, Convert.ToInt64(cm.FID));
                // The participant list is copied into an array because GetPerson is called with a
                // string array.
                string[] users = new string[joinUserOpenIds.Count];
                for (int t = 0; t < joinUserOpenIds.Count; t++)
                {
                    users[t] = joinUserOpenIds[t];
                }
                PersonResult personResult = CloudHubUserManager.Instance.GetPerson(ctx, 1, users);
                cm.joinUser = new List<ReturnUserModel>();
                // Each person returned becomes one ReturnUserModel with name, open id and photo
                // URL, in the order GetPerson returns them.
                foreach (PersonInfo p in personResult.data)
                {
                    ReturnUserModel rum = new ReturnUserModel()
                    {
                        name = p.name,
                        openId = p.openId,
                        avatarUrl = p.photoUrl
                    };
                    cm.joinUser.Add(rum);
                }

                cmlist.Add(cm);
            }

            // Creator names are resolved in one call for the whole page. The step is skipped when
            // the page is empty, so no lookup is made with an empty array.
            if (creatUserCommunicatelist.Count > 0)
            {
                cusers = CloudHubUserManager.Instance.GetCreatUserName(ctx, openIds);

                // Parallelism is the processor count minus one, with a floor of 1, e.g. 8 cores
                // give 7 and 1 core gives 1. Each item is written by exactly one worker, and a
                // creator not found gets an empty name.
                ParallelQuery<CommunicateModel> cms = cmlist.AsParallel().WithDegreeOfParallelism(Math.Max(1, Environment.ProcessorCount - 1));
                cms.ForAll(item =>
                {
                    JoinUserModel user = cusers.FirstOrDefault(t => t.userOpenId == item.createUserOpenId);
                    item.createUserName = user == null ? "" : user.userName;
                });
            }
            // The left join with grouping on c.fid yields one row per distinct matching
            // communication, so count is the full total, independent of the page bounds. When no
            // rows match, count keeps whatever value the caller passed in.
            string sqlCount = string.Format("select c.fid from T_PLM_STD_COMMUNICATE c left join T_PLM_STD_JoinUser j on c.fid = j.Fcommunicateid where c.FCreatUserOpenId = '{0}' or j.Fuseropenid = '{0}' group by c.fid",
                 safeOpenId);
            List<DynamicObject> list = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sqlCount).ToList();
            if (list.Count > 0)
            {
                count = list.Count;
            }
            return cmlist;
        }


        /// <summary>
        /// 保存沟通
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="creatUserOpenID">创建人的openID</param>
        /// <param name="productID">商品编码</param>
        /// <returns>成功或失败</returns>
        public DynamicObject SaveCommunicate(PLMContext ctx, string creatUserOpenID, long productID)
        {
            // The new record starts in state 1, and SetCommunicateOver later switches it to 0. The
            // return value is the object returned by Save.
            DynamicObject dynamicObject = this.NewObject(ctx);
            dynamicObject["CREATUSEROPENID"] = creatUserOpenID;
            dynamicObject["ProductId_Id"] = productID;
            dynamicObject["STATE"] = 1;
            dynamicObject["CREATETIME"] = PLMDateTime.GetNow(ctx);
            var result = Instance.Save(ctx, dynamicObject);
            return result;
        }


        /// <summary>
        /// 沟通详情
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="communicateID">沟通编码</param>
        /// <returns>沟通</returns>
        public CommunicateModel GetCommunicateDetail(PLMContext ctx, long communicateID)
        {
            // The lookup is by primary key passed as a string. When nothing is found, an empty
            // model with default fields is returned instead of null.
            DynamicObject[] d = Instance.Load(ctx, new object[] { communicateID.ToString() });
            if (d.Length <= 0)
            {
                return new CommunicateModel();
            }
            DynamicObject item = d[0];
            // Fields are read by entity property names such as CreateTime, ID and MsterID, not by
            // the F-prefixed column names used with the SQL rows in GetCommunicateList.
            CommunicateModel cm = new CommunicateModel()
            {
                createTime = item["CreateTime"] == null ? PLMDateTime.GetNow(ctx).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToDateTime(item["CreateTime"].ToString()).ToString("yyyy-MM-dd HH:mm:ss"),
                createUserOpenId = item["CREATUSEROPENID"] == null ? "" : item["CREATUSEROPENID"].ToString(),
                state = item["State"] == null ? 0 : int.Parse(item["State"].ToString()),
                FID = item["ID"] == null ? "" : item["ID"].ToString(),
                FMasterID = item["MsterID"] == null ? "" : item["MsterID"].ToString(),
                productId = item["ProductId_Id"] == null ? "" : item["ProductId_Id"].ToString()
            };
            // This overload takes a single open id and returns the creator's name directly.
            cm.createUserName = CloudHubUserManager.Instance.GetCreatUserName(ctx, cm.createUserOpenId);
            cm.total = new TopicManager().GetReplyTotleByCommunicateID(ctx, Convert.ToInt64(cm.FID));
            cm.currentTopic = new TopicManager().GetTopTopic(ctx, Convert.ToInt64(cm.FID));

            ProductModel product = new ProductManager().GetProductDetail(ctx, Convert.ToInt64(cm.productId));
            if (product != null && product.extend != null)
            {
                cm.title = string.IsNullOrWhiteSpace(product.extend.name) ? "" : product.extend.name;
            }
            List<String> joinUserOpenIds = new JoinUserManager().GetJoinUser(ctx, Convert.ToInt64(cm.FID));
            string[] users = new string[joinUserOpenIds.Count];
            for (int t = 0; t < joinUserOpenIds.Count; t++)
            {
                users[t] = joinUserOpenIds[t];
            }
            PersonResult personResult = CloudHubUserManager.Instance.GetPerson(ctx, 1, users);
            cm.joinUser = new List<ReturnUserModel>();
            foreach (PersonInfo p in personResult.data)
            {
                ReturnUserModel rum = new ReturnUserModel()
                {
                    name = p.name,
                    openId = p.openId,
                    avatarUrl = p.photoUrl
                };
                cm.joinUser.Add(rum);
            }

            return cm;
        }


        /// <summary>
        /// 结束沟通
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="communicateID">沟通编码</param>
        /// <param name="userOpenID">操作人OpenId</param>
        /// <param name="err">错误信息</param>
        /// <returns>成功或失败</returns>
        public bool SetCommunicateOver(PLMContext ctx, long communicateID, string userOpenID, ref string err)
        {
            try
            {
                // FirstOrDefault yields null when the id is not found, which produces the
                // lookup-failure message.
                DynamicObject df = Instance.Load(ctx, new object[] { communicateID.ToString() }).FirstOrDefault();
                if (df == null)
                {
                    err = ResManager.LoadKDString("沟通查找失败", "0034086000016131", SubSystemType.PLM);
                    return false;
                }
                // Only the creator may end a communication, checked by exact string comparison. A
                // null creator column throws here, and the outer catch turns that into err text.
                if (df["CREATUSEROPENID"].ToString() != userOpenID)
                {
                    err = ResManager.LoadKDString("非创建人无法结束沟通！", "0034086000016132", SubSystemType.PLM);
                    return false;
                }
                // State 0 marks the communication as ended. Any exception during load or save
                // comes back as false, with its text in err.
                df["State"] = 0;
                Instance.UpdateOrSave(ctx, df);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.ToString();
                return false;
            }
        }
    }
}
