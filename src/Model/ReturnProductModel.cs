using System.Collections.Generic;

namespace Kingdee.K3.PLM.OpenApi.FileService.Model
{
    /// <summary>
    /// One page of products plus the total across all pages.
    /// </summary>
    public class ReturnProductModel
    {
        /// <summary>
        /// 产品总数量
        /// </summary>
        public int totalCount { get; set; }
        /// <summary>
        /// 产品集合
        /// </summary>
        public List<ProductModel> products { get; set; }
    }

    public class RelatedObjectModel
    {
        /// <summary>
        /// 内码ID
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 文本名称
        /// </summary>
        public string fileName { get; set; }
        /// <summary>
        /// 访问Url
        /// </summary>
        public string url { get; set; }
    }

    public class FileModel
    {
        public string ID { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string name { get; set; }
    }

    public class PicMode
    {
        /// <summary>
        /// 图片ID
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 图片地址
        /// </summary>
        public string url { get; set; }
    }
}
