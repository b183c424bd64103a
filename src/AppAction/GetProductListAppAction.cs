/*
 * Searches products page by page and returns them as JSON, each with the id of its first picture.
 * ExcuteRequest reads optional search, page and pageCount parameters and passes the derived start
 * and end lines to ProductManager.GetProductList. It maps each returned DynamicObject to a
 * ProductModel, querying pictures once per row. The list and total count go into a
 * ReturnProductModel in ReturnModel.data. ExcuteRequest serializes it, and DoAction forwards the
 * string or returns an empty one if an exception escapes.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.BOS.JSON;
using Kingdee.K3.PLM.OpenApi.FileService.Common;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Newtonsoft.Json;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class GetProductListAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            string returnResult = string.Empty;
            try
            {
                returnResult = ExcuteRequest(ctx, postParams);
            }
            catch (Exception ex)
            {   
            }
            return returnResult;
        }

        public string ExcuteRequest(PLMContext ctx, Dictionary<string, object> postParams)
        {
            ReturnModel returnModel = new ReturnModel();
            returnModel.code = 0;
            returnModel.msg = "OK！";
            // No parameter is required here, so the whole body sits in one try, and any failure
            // becomes code 1 with the exception text.
            try
            {
                List<ProductModel> products = new List<ProductModel>();

                // An absent search stays an empty string and is still passed to the manager.
                var search = "";
                if (postParams.ContainsKey(FileServiceParamKey.search))
                {
                    search = postParams[FileServiceParamKey.search].ToString();
                }
                int page = 1;
                int pageCount = 5;
                if (postParams.ContainsKey(FileServiceParamKey.page))
                {
                    page = int.Parse(postParams[FileServiceParamKey.page].ToString());
                }
                if (postParams.ContainsKey(FileServiceParamKey.pageCount))
                {
                    pageCount = int.Parse(postParams[FileServiceParamKey.pageCount].ToString());
                }
                int totalCount = 0;
                // Example: page 3 with pageCount 10 gives startLine 20 and endLine 31. Omitting
                // both uses 1 and 5, which gives 0 and 6.
                int startLine = (page - 1) * pageCount;
                int endLine = page * pageCount + 1;

                List<DynamicObject> dataArray = new ProductManager().GetProductList(ctx, search, startLine, endLine, ref totalCount);

                foreach (DynamicObject tempModel in dataArray)
                {
                    // Each column read as null becomes an empty string, so every string field set
                    // here is non-null. The "yw" column feeds extend.type.
                    ProductModel tempProductModel = new ProductModel
                    {
                        FID = tempModel["FID"] == null ? "" : tempModel["FID"].ToString(),
                        FMASTERID = tempModel["FMASTERID"] == null ? "" : tempModel["FMASTERID"].ToString(),
                        code = tempModel["FCODE"] == null ? "" : tempModel["FCODE"].ToString(),
                        extend = new Model.Extend 
                        { 
                            model = tempModel["FMODEL"] == null ? "" : tempModel["FMODEL"].ToString(),
                            name = tempModel["FNAME"] == null ? "" : tempModel["FNAME"].ToString(),
                            type = tempModel["yw"] == null ? "" : tempModel["yw"].ToString(),
                            version = tempModel["FBUILDVER"] == null ? "" : tempModel["FBUILDVER"].ToString()
                       }
                    };
                    // This runs one picture query per row. An empty or non-numeric FID makes
                    // Convert.ToInt64 throw, which fails the whole request rather than skipping
                    // the row.
                    List<PPicModel> pics = new ProductManager().GetProductPic(ctx, Convert.ToInt64(tempProductModel.FID));
                    if (pics.Count > 0)
                    {
                        // Only the first picture's ID is kept. With no pictures, fileId keeps its
                        // default.
                        tempProductModel.fileId = pics[0].ID;
                    }
                    products.Add(tempProductModel);
                }

                ReturnProductModel returnProductModel = new ReturnProductModel() { totalCount = totalCount, products = products };
                returnModel.data = returnProductModel;
            }
            catch (Exception ex)
            {
                returnModel.code = 1;
                returnModel.msg = ex.ToString();
            }
            
            return KDObjectConverter.SerializeObject(returnModel);
        }
    }
}
