/*
 * Returns one product's detail as JSON. ExcuteRequest requires a non-blank productId, converts it
 * to a long and loads the product through a new ProductManager into ReturnModel.data. It then
 * serializes the model itself, and DoAction just forwards that string. A missing, blank or
 * non-numeric id, or an exception from loading, produces code 1.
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

namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class GetProductDetailAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            // This stays empty when an exception escapes ExcuteRequest, because the catch below
            // discards it.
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
            if (!postParams.ContainsKey(FileServiceParamKey.productId))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    // Placeholder only: it is overwritten by GetProductDetail and is never
                    // returned as it stands.
                    ProductModel product = new ProductModel();

                    string productId = postParams[FileServiceParamKey.productId].ToString();

                    if (!string.IsNullOrWhiteSpace(productId))
                    {
                        // Whatever GetProductDetail returns is stored as data without a null
                        // check. A non-numeric id throws in Convert.ToInt64 before the call.
                        product = new ProductManager().GetProductDetail(ctx, Convert.ToInt64(productId));
                        returnModel.data = product;
                    }
                    else
                    {
                        returnModel.code = 1;
                        returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
                    }
                }
                catch (Exception ex)
                {
                    returnModel.code = 1;
                    returnModel.msg = ex.ToString();
                }
            }
            
            return KDObjectConverter.SerializeObject(returnModel);
        }
    }
}
