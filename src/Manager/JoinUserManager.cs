/*
 * Stores and queries participant rows of form PLM_STD_JoinUser, each linking one user open id to a
 * communication id. The array-returning SaveJoinUser inserts one row per open id in a single Save
 * call. GetJoinUser lists the open ids for a communication. The bool-returning overload either
 * inserts rows the same way or, for any other type, loads and deletes the matching rows, and
 * reports exceptions through err.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Manager;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.Common.Framework;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using System.Collections.Generic;
using System;

namespace Kingdee.K3.PLM.OpenApi.FileService.Manager
{
    public class JoinUserManager : AbstractManager
    {

        public override string FormId
        {
            get
            {
                return "PLM_STD_JoinUser";
            }
        }
        public static JoinUserManager Instance
        {
            get
            {
                return SingletonBuilder<JoinUserManager>.Instance;
            }
        }

        /// <summary>
        /// 添加参与人
        /// </summary> 
        /// <param name="ctx">上下文</param>
        /// <param name="joinUsers">参与人列表</param>
        /// <param name="communicateID">沟通编码</param>
        /// <returns>成功或失败</returns>
        public DynamicObject[] SaveJoinUser(PLMContext ctx, string[] joinUsers, long communicateID)
        {
            // Every entry becomes a row, with no duplicate filtering, so passing the same open id
            // twice creates two rows. A null array throws before anything is saved.
            DynamicObject[] dy = new DynamicObject[joinUsers.Length];
            for (int i = 0; i < joinUsers.Length; i++)
            {
                DynamicObject dynamicObject = NewObject(ctx);
                dynamicObject["USEROPENID"] = joinUsers[i];
                dynamicObject["CommunicateID_Id"] = communicateID;
                dy[i] = dynamicObject;
            }

            var result = Instance.Save(ctx, dy);
            return result;
        }

        /// <summary>
        /// 获取参与人信息
        /// </summary> 
        /// <param name="ctx">上下文</param>
        /// <param name="communicateID">沟通编码</param>
        /// <returns>参与人OPENID</returns>
        public List<String> GetJoinUser(PLMContext ctx, long communicateID)
        {
            List<String> joinUserOpenIDs = new List<string>();
            // The filter is a raw condition string; communicateID is a long, so it needs no
            // quoting. A null USEROPENID is added as an empty string, so the list always has one
            // entry per loaded row.
            DynamicObject[] dy = Instance.Load(ctx, "FCOMMUNICATEID=" + communicateID + " ");
            foreach (DynamicObject df in dy)
            {
                joinUserOpenIDs.Add(df["USEROPENID"] == null ? "" : df["USEROPENID"].ToString());
            }
            return joinUserOpenIDs;
        }


        /// <summary>
        /// 保存参与人
        /// </summary> 
        /// <param name="ctx">上下文</param>
        /// <param name="communicateID">沟通编码</param>
        /// <param name="joinUsers">参与人</param>
        /// <param name="type">为"1"时添加，否则删除</param>
        /// <param name="err">错误信息</param>
        /// <returns>成功或失败</returns>
        public bool SaveJoinUser(PLMContext ctx, long communicateID, string[] joinUsers, string type, ref string err)
        {
            try
            {
                // Only the exact string "1" adds participants; null or any other value takes the
                // removal branch.
                if (type == "1")
                {
                    DynamicObject[] dy = new DynamicObject[joinUsers.Length];
                    for (int i = 0; i < joinUsers.Length; i++)
                    {
                        DynamicObject dynamicObject = NewObject(ctx);
                        dynamicObject["USEROPENID"] = joinUsers[i];
                        dynamicObject["CommunicateID_Id"] = communicateID;
                        dy[i] = dynamicObject;
                    }
                    Instance.Save(ctx, dy);
                }
                else
                {
                    List<DynamicObject> dy = new List<DynamicObject>();
                    for (int i = 0; i < joinUsers.Length; i++)
                    {
                        // Quotes are doubled as in CommunicateManager before the open id goes into
                        // the filter. Each open id is loaded separately, and all matches are
                        // collected before any delete runs.
                        string safeOpenId = joinUsers[i] == null ? null : joinUsers[i].Replace("'", "''");
                        DynamicObject[] d = Instance.Load(ctx, "FCOMMUNICATEID=" + communicateID + " AND FUSEROPENID = '" + safeOpenId + "'");

                        foreach (DynamicObject dynamic in d)
                        {
                            dy.Add(dynamic);
                        }
                    }
                    foreach (DynamicObject dynamic in dy)
                    {
                        if (dynamic == null)
                        {
                            continue;
                        }
                        // Each row is deleted by its ID in its own call.
                        Instance.Delete(ctx, dynamic["ID"]);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, whether it comes from loading, saving or deleting, is reported as
                // false with its full text in err.
                err = ex.ToString();
                return false;
            }
        }
    }
}
