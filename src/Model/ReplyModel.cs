using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.PLM.Common.Core.Utility;
using System.Collections.Generic;

namespace Kingdee.K3.PLM.OpenApi.FileService.Model
{
    /// <summary>
    /// Reply as sent to the client.
    /// </summary>
    public class ReplyModel
    {
        /// <summary>
        /// 内码ID
        /// </summary>
        public string FID { get; set; }

        /// <summary>
        /// Meata ID
        /// </summary>
        public string FMASTERID { get; set; }
        /// <summary>
        /// 内容
        /// </summary>
        public string content { get; set; }
        /// <summary>
        /// 父问题ID 如果没上方数据库里也是0
        /// </summary>
        public string parentId { get; set; }
        /// <summary>
        /// 图片地址
        /// </summary>
        public string pic { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public string createTime { get; set; }
        /// <summary>
        /// 创建人OpenID
        /// </summary>
        public string createUserOpenId { get; set; }
        /// <summary>
        /// 话题内码ID
        /// </summary>
        public string topicId { get; set; }

        public string createUserName { get; set; }
    }

    /// <summary>
    /// One page of replies plus the total count.
    /// </summary>
    public class ReturnReplyModel
    {
        /// <summary>
        /// 总数量
        /// </summary>
        public int totalCount { get; set; }
        /// <summary>
        /// 问题集合
        /// </summary>
        public List<ReplyModel> replys { get; set; }
    }
}
