/*
 * Topic shape produced by TopicManager, with time and annotation already rendered as strings, plus
 * a wrapper that pairs one page of topics with the total count.
 */
using System.Collections.Generic;

namespace Kingdee.K3.PLM.OpenApi.FileService.Model
{
    public class TopicModel
    {
        public string ID { get; set; }
        public string title { get; set; }
        public string content { get; set; }
        public string latestReply { get; set; }
        public string createUserOpenId { get; set; }
        public string createUsername { get; set; }
        public string createTime { get; set; }
        public string annotation { get; set; }
        /// <summary>
        /// Read from the ISTOP flag: 1 for a pinned topic and 0 otherwise, including when the value
        /// is missing.
        /// </summary>
        public int isTop { get; set; }
    }

    public class ReturnTopicModel
    {
        public int totalCount { get; set; }
        public List<TopicModel> topics { get; set; }
    }
}
