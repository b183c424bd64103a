/*
 * Collects the request parameter names as constants, so code that reads a posted request looks
 * each key up under one shared spelling instead of repeating string literals.
 */
namespace Kingdee.K3.PLM.OpenApi.FileService.Common
{
    /// <summary>
    /// Keys of the posted request parameters; each value is its own name.
    /// </summary>
    public static class FileServiceParamKey
    {
        /// <summary>
        /// Each key is camel-cased, so a lookup in a case-sensitive dictionary finds a value only
        /// when the client posts the key in this exact casing.
        /// </summary>
        public const string userOpenId = "userOpenId";
        public const string communicateId = "communicateId";
        public const string page = "page";
        public const string pageCount = "pageCount";
        public const string productId = "productId";
        public const string search = "search";
        public const string topicId = "topicId";
        public const string ticket = "ticket";
        public const string replyUserOpenId = "replyUserOpenId";
        public const string content = "content";
        public const string pic = "pic";
        public const string parentId = "parentId";
    }
}
