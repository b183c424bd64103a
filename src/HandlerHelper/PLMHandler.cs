/*
 * Single HTTP entry point for the app actions. ProcessRequest parses the URL-decoded form body as
 * JSON, requires a BOS context in the session, and turns actionName into a full AppAction class
 * name. PLMFactory then creates or reuses that action, which is handed the parsed parameters. The
 * action's string, or an authentication or exception JSON from ResponseJsonHelper, is written and
 * the response is ended.
 */
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper
{
    public class PLMHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            string msg = string.Empty;
            // The form collection is re-encoded and then decoded, so the client posts a JSON
            // object as the raw form content. This decoding is also why '+' in base64 values
            // arrives as a space.
            string requestBody = HttpUtility.UrlDecode(context.Request.Form.ToString());
           
            var requestParams = requestBody.DeserializeObject<JSONObject>();
            

            var pContext = GetContext(context);
            if (pContext != null)
            {
                try
                {
                    // A null body or a missing actionName throws inside this try and is returned
                    // as exception JSON.
                    msg = DoHandler(pContext, GetRequestAction(requestParams["actionName"].ToString()), requestParams);
                    
                }
                catch (Exception ex)
                {
                    msg = new ResponseJsonHelper().GetExceptionJson(ex);
                }
            }
            else
            {
                // Without a session context, no action runs.
                msg = new ResponseJsonHelper().GetAuthenticationFailedJson();
            }

            context.Response.Write(msg);
            context.Response.End();

        }

        /// <summary>
        /// 获取CD上下文
        /// </summary>
        public PLMContext GetContext(HttpContext context)
        {
            // Returns null unless the session holds an object under "mobilecontext" that casts to
            // Kingdee.BOS.Context; a failed cast is caught.
            HttpSessionState session = context.Session;
            if (session == null || session["mobilecontext"] == null)
            {
                return null;
            }
            try
            {
                Kingdee.BOS.Context ctx = (Kingdee.BOS.Context)session["mobilecontext"];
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

        /// <summary>
        /// 生成ctrl的结果
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public virtual string DoHandler(PLMContext ctx, string action, Dictionary<string, object> postParams)
        {

            // Action instances come from the factory's shared cache, so one instance can serve
            // many requests.
            IProductAppAction appAction = PLMFactory.GetAction(action);

            return appAction.DoAction(ctx, postParams);

        }


        private string GetRequestAction(string actionName)
        {
            string basePath = "Kingdee.K3.PLM.OpenApi.FileService.AppAction";

            // Example: "SaveTopic" becomes
            // "Kingdee.K3.PLM.OpenApi.FileService.AppAction.SaveTopicAppAction".
            return basePath + "." + actionName + "AppAction";
        }


        /// <summary>
        /// 获取请求的参数
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private Dictionary<string, object> GetRequestPostParams(HttpContext ctx)
        {
            string requestBody = string.Empty;
            using (var stream = ctx.Request.InputStream)
            {
                // Reads the whole raw body as UTF-8 JSON, and falls back to an empty dictionary
                // when deserialization yields null.
                int length = Convert.ToInt32(stream.Length);
                byte[] bs = new byte[length];
                stream.Read(bs, 0, length);
                stream.Close();

                requestBody = Encoding.UTF8.GetString(bs);
            }

            var requestParams = requestBody.DeserializeObject<JSONObject>();

            if (requestParams != null)
            {
                return requestParams;
            }

            return new Dictionary<string, object>(0);
        }

    }
}
