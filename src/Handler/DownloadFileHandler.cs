/*
 * Downloads a file for the caller of an HTTP request and replies with a serialized ReturnModel.
 * ProcessRequest gets the user's PLMContext from session state through GetContext and takes fileId
 * from the request, or from a JSON-encoded form body. It registers an access token and builds an
 * HttpClient aimed at the current warehouse URL with login parameters. It then fetches the bytes,
 * and code 0 carries the bytes in data while code 1 carries a message. NotFound writes the same
 * parameter-error reply as an empty fileId.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.CFG.Common.BusinessEntity.Manager.PhysicalFile;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;
using Kingdee.K3.PLM.OpenApi.FileService.Warehouse;
using System.Text;

namespace Kingdee.K3.PLM.OpenApi.FileService.Handler
{
    public class DownloadFileHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Returning false makes ASP.NET use a fresh handler instance for each request instead of
        /// pooling this one.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Session keys are checked in a fixed order: the mobile context first, then the web
        /// session context. The first one present is cast to Context and wrapped. It returns null
        /// when there is no session, when neither key is set, or when the cast or the PLMContext
        /// constructor throws, because both catch blocks swallow the error.
        /// </summary>
        public PLMContext GetContext(HttpContext context)
        {
            HttpSessionState session = context.Session;
            // Session is only populated because the class implements IRequiresSessionState; it
            // stays null when session state is off for the request.
            if (session == null)
            {
                return null;
            }
            if (session["mobilecontext"] != null)
            {
                try
                {
                    var appContext = (Kingdee.BOS.Context)session["mobilecontext"];
                    if (appContext == null)
                    {
                        return null;
                    }
                    return new PLMContext(appContext);

                }
                catch
                {
                    return null;
                }

            }
            else if (session["S_BOSWeb_Session_Context"] != null)
            {

                try
                {

                    var appContext = (Kingdee.BOS.Context)session["S_BOSWeb_Session_Context"];
                    if (appContext == null)
                    {
                        return null;
                    }
                    return new PLMContext(appContext);

                }
                catch
                {
                    return null;
                }

            }
            else
            {
                return null;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            ReturnModel result = new ReturnModel();
            PLMContext ctx = GetContext(context);
            // fileId starts empty and is filled from the request collection. A fileId key in the
            // JSON body then overrides it, so the body wins when both are sent.
            string fileId = "";
            if (context.Request["fileId"] != null)
            {
                fileId = context.Request["fileId"].ToString();
            }
            
            // The whole form collection is URL-decoded back into one string and parsed as JSON,
            // which lets a client post a JSON object as the form content.
            string strBody = HttpUtility.UrlDecode(context.Request.Form.ToString());
            var formDictionary = KDObjectConverter.DeserializeObject<JSONObject>(strBody);
            if (formDictionary != null)
            {
                if (formDictionary.ContainsKey("fileId"))
                    fileId = formDictionary["fileId"].ToString();
            }


            // A null, empty or whitespace-only fileId skips the download entirely and falls
            // through to the code 1 parameter-error reply.
            if (!string.IsNullOrWhiteSpace(fileId))
            {
                try
                {
                    var accessToken = AccessorTokenCenter.Instance.Register(ctx.UserId, 101).Key.ToString();
                     
                    var currentHost = "http://" + context.Request.Url.Authority + context.Request.ApplicationPath;
                    var currentUrl = WarehouseManager.Instance.GetCurrentWarehouseUrl(ctx);

                    var client = new HttpClient(currentUrl, string.Format("LoginUrl={0}&UserToken={1}&LoginType={2}", currentHost, ctx.UserToken, ctx.LoginType), "fps");

                    var bytes = client.DownloadByte("http://" + context.Request.Url.Authority + "/" + fileId);
                    if (bytes == null)
                        throw new Exception(client.LastMessage);
                    result.data = bytes;
                    result.code = 0;
                    result.msg = "OK！";
                    
                }
                catch (Exception ex)
                {
                    // The exception text is first treated as Base64 and decoded with the system
                    // default encoding. When that conversion throws, the inner catch falls back to
                    // the plain exception text, so code 1 is set either way.
                    try
                    {
                        result.code = 1;
                        result.msg = Encoding.Default.GetString(Convert.FromBase64String(ex.ToString()));
                    }
                    catch {
                        result.code = 1;
                        result.msg = ex.ToString();
                   }

                    // The error path writes, ends the response and returns here, so it never
                    // reaches the shared write below.
                    context.Response.Write(KDObjectConverter.SerializeObject(result));
                    context.Response.End();
                    return;
                }
            }
            else
            {
                result.code = 1;
                result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }

            // Both the success path and the empty-fileId path share this write. Response.End then
            // stops further processing of the request.
            context.Response.Write(KDObjectConverter.SerializeObject(result));
            context.Response.End();
        }

        /// <summary>
        /// Produces the same code 1 parameter-error reply as ProcessRequest does for a missing
        /// fileId, then ends the response at once.
        /// </summary>
        protected void NotFound(HttpContext context)
        {
            ReturnModel result = new ReturnModel();
            result.code = 1;
            result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            context.Response.Write(KDObjectConverter.SerializeObject(result));
            context.Response.End();
            return;
        }
    }
}
