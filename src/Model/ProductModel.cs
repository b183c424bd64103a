/*
 * Product response shapes: a product with its files, pictures and extended attributes. PFileModel
 * works out the file extension from its name, then maps it to a front-end type key and a localized
 * label. PPicModel returns empty strings for both.
 */
using Kingdee.BOS.Resource;
using System;
using System.Collections.Generic;

namespace Kingdee.K3.PLM.OpenApi.FileService.Model
{
    public class ProductModel
    {
        /// <summary>
        /// 内码ID
        /// </summary>
        public string FID { get; set; }
        /// <summary>
        /// Meata ID
        /// </summary>
        public string FMASTERID { get; set; }
        ///产品编号
        public string code { get; set; }
        ///云盘文件Id
        public string fileId { get; set; }
        ///原档文件集合
        public List<PFileModel> files { get; set; }

        public List<PPicModel> pics { get; set; }

        ///其它属性
        public Extend extend { get; set; }
    }
    public class Extend
    {
        ///产品名称
        public string name { get; set; }
        ///产品规格
        public string specification { get; set; }
        ///产品型号
        public string model { get; set; }
        ///产品类型
        public string type { get; set; }
        ///产品版本
        public string version { get; set; }
    }

    public class PFileModel
    {
        public string ID { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public string fielSize { get; set; }

        /// <summary>
        /// Worked out on each read, so name must be set before reading it or type or typeName.
        /// </summary>
        public string filetype
        {
            get
            {
                // Takes the text after the last dot. For plan.docx, the dot is at index 4, so
                // Substring(5, 9 - 4 - 1) gives docx. A name with no dot gives the whole name,
                // because LastIndexOf returns -1.
                return name.Substring(name.LastIndexOf(".") + 1, name.Length - name.LastIndexOf(".") - 1);
            }
        }

        /// <summary>
        /// 文件类型 前端用到的类型 pdf
        /// </summary>
        public string type
        {
            get
            {
                // Matching is exact and case-sensitive, so A.PDF falls to other. Both extensions
                // of each pair map to the same key.
                switch (filetype)
                {
                    case "pdf":
                        return "pdf";
                    case "xls":
                    case "xlsx":
                        return "excle";
                    case "doc":
                    case "docx":
                        return "word";
                    case "ppt":
                    case "pptx":
                        return "ppt";
                    case "rar":
                    case "zip":
                        return "zip";
                    case "txt":
                        return "txt";
                    default:
                        return "other";
                }
            }
        }

        /// <summary>
        /// 文件类型对应的文字 PDF文档
        /// </summary>
        public string typeName
        {
            get
            {
                // Uses the same extension groups as type. Each label is localized through
                // ResManager, except ppt, which is returned as plain text.
                switch (filetype)
                {
                    case "pdf":
                        return ResManager.LoadKDString("PDF文档", "0034086000016138", SubSystemType.BOS, new object[0]);
                    case "xls":
                    case "xlsx":
                        return ResManager.LoadKDString("excle文档", "0034086000016139", SubSystemType.BOS, new object[0]);
                    case "doc":
                    case "docx":
                        return ResManager.LoadKDString("word文档", "0034086000016140", SubSystemType.BOS, new object[0]);
                    case "ppt":
                    case "pptx":
                        return "ppt";
                    case "rar":
                    case "zip":
                        return ResManager.LoadKDString("zip压缩包", "0034086000016141", SubSystemType.BOS, new object[0]);
                    case "txt":
                        return ResManager.LoadKDString("记事本", "0034086000016142", SubSystemType.BOS, new object[0]);
                    default:
                        return ResManager.LoadKDString("其他", "0034086000016143", SubSystemType.BOS, new object[0]);
                }
            }
        }
    }

    public class PPicModel
    {
        public string ID { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public string fielSize { get; set; }

        /// <summary>
        /// 文件类型 前端用到的类型 pdf
        /// </summary>
        public string type
        {
            get
            {
                // Pictures always report an empty type and type name.
                return "";
            }
        }

        /// <summary>
        /// 文件类型对应的文字 PDF文档
        /// </summary>
        public string typeName
        {
            get
            {
                return "";
            }
        }
    }
}
