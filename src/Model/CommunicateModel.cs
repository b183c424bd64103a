/*
 * Response shapes for discussion subjects. A subject carries its creator, state, product, current
 * topic, participants and a total; the wrapper adds a total count for paging. Two user shapes
 * cover creators resolved by open ID and participants with an avatar URL.
 */
using System.Collections.Generic;

namespace Kingdee.K3.PLM.OpenApi.FileService.Model
{
    public class CommunicateModel
    {
        public string FID { get; set; }
        public string FMasterID { get; set; }
        public string createUserOpenId { get; set; }

        public string createUserName { get; set; }
        public string createTime { get; set; }

        public int state { get; set; }

        public string productId { get; set; }
        public string title { get; set; }

        public TopicModel currentTopic { get; set; }

        public List<ReturnUserModel> joinUser { get; set; }

        public int total { get; set; }
    }

    public class ReturnCommunicateModel
    {
        public int totalCount { get; set; }
        public List<CommunicateModel> communicates { get; set; }
    }

    /// <summary>
    /// CloudHubUserManager fills userOpenId and userName from person records and leaves ID unset.
    /// </summary>
    public class JoinUserModel
    {
        public string ID { get; set; }
        public string userOpenId { get; set; }
        public string userName { get; set; }
    }

    public class ReturnUserModel
    {
        public string openId { get; set; }
        public string name { get; set; }
        public string avatarUrl { get; set; }
    }
}
