/*
 * HTTP handler that turns one or more stored file IDs into base64 data URIs. It reads the BOS
 * context from the session and parses the URL-decoded form body as a JSON object. For each
 * comma-separated fileId, it downloads the file through an HttpClient pointed at the current
 * warehouse, passing the caller's login URL, user token and login type. The array of data URIs, or
 * an error, is written as a serialized ReturnModel and the response is ended.
 */
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.K3.PLM.CFG.Common.BusinessEntity.Manager.PhysicalFile;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.K3.PLM.OpenApi.FileService.Warehouse;
using System;
using System.Web;
using System.Web.SessionState;
namespace Kingdee.K3.PLM.OpenApi.FileService.Handler
{
    class DownloadBaseHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// 是否可被其他对象使用，返回false，不可使用
        /// </summary>
        public bool IsReusable
        {
            // Returning false keeps ASP.NET from reusing one handler instance across requests.
            get
            {
                return false;
            }
        }


        /// <summary>
        /// 获取CD上下文
        /// </summary>
        public PLMContext GetContext(HttpContext context)
        {
            // Returns null when there is no session or no "mobilecontext" entry, or when the entry
            // fails the cast to Kingdee.BOS.Context, since that failure is caught. Otherwise the
            // context is wrapped in a new PLMContext.
            var session = context.Session;
            if (session == null || session["mobilecontext"] == null)
            {
                return null;
            }
            try
            {
                var ctx = (Kingdee.BOS.Context)session["mobilecontext"];
                if (ctx == null)
                {
                    return null;
                }
                return new PLMContext(ctx);

            }
            catch
            {
                return null;
            }




        }

        public void ProcessRequest(HttpContext context)
        {
            ReturnModel result = new ReturnModel();
            PLMContext ctx = GetContext(context);
            // The form collection is turned back into its encoded string and URL-decoded, so the
            // client is expected to post a JSON object as the raw form content.
            string requestBody = HttpUtility.UrlDecode(context.Request.Form.ToString());

            var requestParams = requestBody.DeserializeObject<JSONObject>();

            if (requestParams == null || !requestParams.ContainsKey("fileId"))
            {

                result.code = 1;
                result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);

            }
            else
            {

                string fileId = requestParams["fileId"].ToString();

                if (!string.IsNullOrWhiteSpace(fileId))   // 合法 
                {

                    try
                    {
                        string[] fileIdArr = fileId.Split(',');
                        string[] imageArr = new string[fileIdArr.Length];
                        int tempIndex = 0;

                        // A null context from GetContext makes this line throw, and the catch
                        // below turns that into an error response.
                        string token = AccessorTokenCenter.Instance.Register(ctx.UserId, 101).Key.ToString();
                        string currentLoginUrl = "http://" + context.Request.Url.Authority + context.Request.ApplicationPath;
                        string warehouseUrl = WarehouseManager.Instance.GetCurrentWarehouseUrl(ctx);
                        // The warehouse client receives the caller's login URL, user token and
                        // login type as a query-style string.
                        var httpClient = new HttpClient(warehouseUrl, $"LoginUrl={currentLoginUrl}&UserToken={ctx.UserToken}&LoginType={ctx.LoginType}", "fps");
                        foreach (string tempFileId in fileIdArr)
                        {
                            // Files are fetched one at a time, in the order given, and each is
                            // labelled image/png whatever its stored type.
                            imageArr[tempIndex] = "data:image/png;base64," + httpClient.DownloadBase64("http://" + context.Request.Url.Authority + "/" + tempFileId);
                            // A non-empty LastMessage after any download aborts the whole batch,
                            // so no partial array is returned.
                            if (!string.IsNullOrEmpty(httpClient.LastMessage))
                                throw new Exception(httpClient.LastMessage);
                            tempIndex++;
                        }

                        result.data = imageArr;
                        result.code = 0;
                        result.msg = "OK！";

                    }
                    catch (Exception ex)
                    {
                        // The error is written and the request ended here directly, so the common
                        // write at the end is skipped.
                        result.code = 1;
                        result.msg = ex.ToString();
                        context.Response.Write(result.SerializeObject());
                        context.Response.End();
                        return;
                    }


                }
                else
                { //文件id不能为空
                    result.code = 1;
                    result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
                }
            }


            context.Response.Write(result.SerializeObject());
            context.Response.End();
        }

        /// <summary>
        /// 请求404
        /// </summary>
        /// <param name="context"></param>
        protected void NotFound(HttpContext context)
        {
            // Writes the same parameter-error payload that ProcessRequest uses for bad input.
            ReturnModel result = new ReturnModel();
            result.code = 1;
            result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            context.Response.Write(result.SerializeObject());
            context.Response.End();
        }
    }
}
