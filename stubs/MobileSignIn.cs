// Stand-in for the host's mobile sign-in: it stores a new Context for the given user id in the
// session under "mobilecontext", where the plug-in's handlers look for it. It checks nothing.
using System;
using System.Web;
using System.Web.SessionState;
using Kingdee.BOS;

namespace Kingdee.HostStubs
{
    public class MobileSignInHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Session["mobilecontext"] = new Context
            {
                UserId = long.Parse(context.Request["userId"]),
                UserToken = Guid.NewGuid().ToString("N")
            };
            context.Response.Write("{\"Result\":0}");
        }
    }
}
