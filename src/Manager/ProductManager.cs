/*
 * Serves product data to a file-service API by running hand-built SQL through PLMDBUtils against
 * the PDM base tables. GetProductList returns one page of products whose name or specification
 * contains a search term, and reports the total match count through a ref argument.
 * GetProductDetail loads one product, then calls GetProductFile and GetProductPic to attach its
 * document files and images. Products are base rows with a category ID in [1010000000000000000,
 * 1020000000000000000). Attached files belong to base rows in the next range and are linked to the
 * product through T_PLM_CFG_RELATEDOBJECT in either direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.BOS.Resource;

namespace Kingdee.K3.PLM.OpenApi.FileService.Manager
{
    public class ProductManager
    {
        /// <summary>
        /// Callers reach the class through this shared SingletonBuilder instance, and the class
        /// holds no fields of its own.
        /// </summary>
        public static ProductManager Instance
        {
            get { return Kingdee.K3.PLM.Common.Framework.SingletonBuilder<ProductManager>.Instance; }
        }

        /// <summary>
        /// Runs two queries: one for the requested page of matching products, one for the total
        /// number of matches. The caller's count is overwritten only when the count query returns a
        /// row. Rows come back as raw DynamicObjects with the selected columns, including the
        /// category code aliased as yw.
        /// </summary>
        public List<DynamicObject> GetProductList(PLMContext ctx, string search, int start, int end, ref int count)
        {
            // Doubles each single quote so the term stays inside the quoted LIKE literal it is
            // formatted into; a null term becomes an empty string, and '%%' then matches every
            // non-null name or specification.
            string safeSearch = search == null ? "" : search.Replace("'", "''");
            // Both paging bounds are exclusive and rows are numbered from 1 in FID order. For
            // example, start=0 and end=11 returns row numbers 1 through 10.
            string sql = string.Format(@"select * from (select row_number()over(order by b.fid) rownumber,B.FID,b.FMASTERID,B.FCODE,c.fcode as yw,L.FNAME,b.FBUILDVER,e.FSpecification,e.FModel FROM T_PLM_PDM_BASE B LEFT JOIN T_PLM_PDM_BASE_L L ON B.FID =L.FID AND L.FLOCALEID = 2052 left join t_plm_cfg_category c on b.fcategoryid = c.fid LEFT JOIN T_PLM_PDM_BASE_0 E ON B.FID = E.FID WHERE B.FID > 0 AND B.FISCHANGEOBJECT != 1 AND B.FCATEGORYID >=1010000000000000000 AND B.FCATEGORYID < 1020000000000000000 AND (L.FNAME Like '%{0}%' or e.FSpecification Like '%{0}%')) as t where rownumber>{1} and rownumber<{2}", safeSearch, start, end);
            var listProduct = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sql).ToList();
            // Repeats the joins and filters of the page query without row numbering, so the count
            // covers every page, not just the one returned.
            string sqlCount = string.Format(@"select count(*) as count FROM T_PLM_PDM_BASE B LEFT JOIN T_PLM_PDM_BASE_L L ON B.FID =L.FID AND L.FLOCALEID = 2052 left join t_plm_cfg_category c on b.fcategoryid = c.fid LEFT JOIN T_PLM_PDM_BASE_0 E ON B.FID = E.FID WHERE B.FID > 0 AND B.FISCHANGEOBJECT != 1 AND B.FCATEGORYID >=1010000000000000000 AND B.FCATEGORYID < 1020000000000000000 AND (L.FNAME Like '%{0}%' or e.FSpecification Like '%{0}%')", safeSearch);
            var listCount = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sqlCount).ToList();
            // If the count query yields no row, count keeps whatever value the caller passed in.
            if (listCount.Count > 0)
            {
                count = int.Parse(listCount[0]["count"].ToString());
            }
            return listProduct;
        }

        /// <summary>
        /// Builds a ProductModel for one product ID, using the same category and change-object
        /// filters as the list. Its files and pictures come from the two lookup methods below,
        /// keyed by the loaded FID.
        /// </summary>
        public ProductModel GetProductDetail(PLMContext ctx, long proID)
        {
            string sql = string.Format(@"select B.FID,b.FMASTERID,B.FCODE,c.fcode as yw,L.FNAME,b.FBUILDVER,e.FSpecification,e.FModel FROM T_PLM_PDM_BASE B LEFT JOIN T_PLM_PDM_BASE_L L ON B.FID =L.FID AND L.FLOCALEID = 2052 left join t_plm_cfg_category c on b.fcategoryid = c.fid LEFT JOIN T_PLM_PDM_BASE_0 E ON B.FID = E.FID WHERE B.FID > 0 AND B.FISCHANGEOBJECT != 1 AND B.FCATEGORYID >=1010000000000000000 AND B.FCATEGORYID < 1020000000000000000 AND B.FID = {0}", proID);
            var listProduct = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sql).ToList();
            ProductModel model = new ProductModel();
            // Each row replaces the model, so the last row wins. If the ID does not match, the
            // loop never runs and the caller gets a ProductModel with default fields and no files
            // or pictures.
            foreach (var item in listProduct)
            {
                model = new ProductModel()
                {
                    FID = item["FID"] == null ? "" : item["FID"].ToString(),
                    FMASTERID = item["FMASTERID"] == null ? "" : item["FMASTERID"].ToString(),
                    code = item["FCODE"] == null ? "" : item["FCODE"].ToString(),
                    extend = new Extend()
                    {
                        model = item["FMODEL"] == null ? "" : item["FMODEL"].ToString(),
                        specification = item["FSpecification"] == null ? "" : item["FSpecification"].ToString(),
                        name = item["FNAME"] == null ? "" : item["FNAME"].ToString(),
                        type = item["yw"] == null ? "" : item["yw"].ToString(),
                        version = item["FBUILDVER"] == null ? "" : item["FBUILDVER"].ToString()
                    },
                };
                //file
                model.files = GetProductFile(ctx,Convert.ToInt64(model.FID));
                //pic
                model.pics = GetProductPic(ctx, Convert.ToInt64(model.FID));
                // The model's fileId is set to the first picture's file ID and stays at its
                // default when the product has no picture.
                if(model.pics.Count > 0)
                {
                    model.fileId = model.pics[0].ID;
                }

            }
            return model;
        }

        /// <summary>
        /// Lists image files attached to a product, keeping only file names that end in .bmp, .jpg,
        /// .jpeg, .png or .gif.
        /// </summary>
        public List<PPicModel> GetProductPic(PLMContext ctx,long FID)
        {
            List<PPicModel> result = new List<PPicModel>();
            // Joins physical files to their owning base row through T_PLM_PDM_BASE_D and keeps
            // owners in the 102… category range. It then matches the related-object row on either
            // side against both the owner and FID, so a link stored in either direction is found.
            string sql = string.Format(@"select p.ffileid,p.ffilename,p.ffilesizetext from T_PLM_PDM_PHYSICALFILE p LEFT JOIN T_PLM_PDM_BASE_D L ON p.ffileid=l.ffileid left join T_PLM_PDM_BASE b on B.FID =L.FID left join T_PLM_CFG_RELATEDOBJECT r on (r.frelatedobject = b.fid or r.fid=b.fid) where B.FCATEGORYID >=1020000000000000000 AND B.FCATEGORYID < 1030000000000000000  and (p.ffilename like '%.bmp' or p.ffilename like '%.jpg' or p.ffilename like '%.jpeg' or p.ffilename like '%.png' or p.ffilename like '%.gif') and (r.frelatedobject = {0} or r.fid={0})",FID);
            var list = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sql).ToList();
            // Null columns become empty strings, so every PPicModel field is a non-null string.
            foreach (var item in list)
            {
                PPicModel pPicModel = new PPicModel()
                {
                    ID = item["ffileid"] == null ? "" : item["ffileid"].ToString(),
                    name = item["ffilename"] == null ? "" : item["ffilename"].ToString(),
                    fielSize = item["ffilesizetext"] == null ? "" : item["ffilesizetext"].ToString()
                };
                result.Add(pPicModel);
            }

            return result;
        }

        /// <summary>
        /// Same query shape as GetProductPic, but keeps archive, PDF, text and Office extensions
        /// instead of image ones. A file whose name ends in any other extension is returned by
        /// neither method.
        /// </summary>
        public List<PFileModel> GetProductFile(PLMContext ctx, long FID)
        {
            List<PFileModel> result = new List<PFileModel>();
            string sql = string.Format(@"select p.ffileid,p.ffilename,p.ffilesizetext from T_PLM_PDM_PHYSICALFILE p LEFT JOIN T_PLM_PDM_BASE_D L ON p.ffileid=l.ffileid left join T_PLM_PDM_BASE b on B.FID =L.FID left join T_PLM_CFG_RELATEDOBJECT r on (r.frelatedobject = b.fid or r.fid=b.fid) where B.FCATEGORYID >=1020000000000000000 AND B.FCATEGORYID < 1030000000000000000  and (p.ffilename like '%.rar' or p.ffilename like '%.zip' or p.ffilename like '%.pdf' or p.ffilename like '%.xls' or p.ffilename like '%.txt' or p.ffilename like '%.doc' or p.ffilename like '%.docx' or p.ffilename like '%.xlsx' or p.ffilename like '%.ppt' or p.ffilename like '%.pptx') and (r.frelatedobject = {0} or r.fid={0})",FID);
            var list = PLMDBUtils.Instance.ExecuteDynamicObject(ctx, sql).ToList();
            foreach(var item in list)
            {
                PFileModel pFileModel = new PFileModel()
                {
                    ID = item["ffileid"] == null ? "" : item["ffileid"].ToString(),
                    name = item["ffilename"] == null ? "" : item["ffilename"].ToString(),
                    fielSize = item["ffilesizetext"] == null ? "" : item["ffilesizetext"].ToString()
                };
                result.Add(pFileModel);
            }

            return result;
        }
    }
}
