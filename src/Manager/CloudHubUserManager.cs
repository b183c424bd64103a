/*
 * Looks up mobile-platform users for the PLM open API. It checks whether an open ID has a row in
 * the user map table, fetches person records through an OpenAccessHelper built from the system's
 * mobile-platform configuration, and resolves a light-app ticket into the current user. GetPerson
 * is the one place that reads that configuration, and both GetCreatUserName overloads call it with
 * type 1, then reshape its data into a single name or a list of JoinUserModel. Instance returns
 * the shared object from SingletonBuilder, and the class keeps no fields of its own.
 */
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.K3.PLM.Common.Framework;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.K3.PLM.OpenApi.FileService.Warehouse;
using Kingdee.XT.Open;
using Kingdee.XT.Open.Model;
using Kingdee.XT.Open.Result;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Kingdee.K3.PLM.OpenApi.FileService.Manager
{
    public class CloudHubUserManager
    {
        public static CloudHubUserManager Instance
        {
            get
            {
                return SingletonBuilder<CloudHubUserManager>.Instance;
            }
        }

        public bool IsSynchronized(PLMContext context, string userOpenID)
        {
            object objResult = PLMDBUtils.Instance.ExecuteScalar(context, "SELECT 1 FROM T_SEC_XTuserMap WHERE FOPENID=@FOPENID", PLMDBUtils.Instance.GetAParameter("@FOPENID", KDDbType.String,userOpenID));
            // Returns true when a mapping row exists for the open ID.
            return objResult != null;
        }

        /// <summary>
        /// Returns the helper's result unchanged when the mobile-platform parameter has an FEID.
        /// Otherwise it returns a new result with success false and a localized setup message in
        /// errorCode, and no call is made.
        /// </summary>
        public PersonResult GetPerson(PLMContext context, int type, string[] array)
        {
            PersonResult rs = new PersonResult();
            DynamicObject setEntity = Kingdee.BOS.ServiceHelper.SystemParameterServiceHelper.Load(context.BOSContext, 0, 0, "BOS_XunTongConfig", 0, true);
            if (setEntity != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(setEntity["FEID"]))
            {

                string eid = (string)setEntity["FEID"];
                string rootPath = AppDomain.CurrentDomain.BaseDirectory;
                // Drops the trailing directory separator from the base directory so the App_Data
                // path below can be appended.
                string path = rootPath.Substring(0, rootPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

                // The key file is named after the FEID and kept under App_Data. For example, with
                // base directory C:\Site\ and FEID E1, the path is C:\Site\App_Data\E1.key.
                string configFilePath = path + "\\App_Data\\" + string.Format("{0}.key", setEntity["FEID"]);

                string appUrl = "https://kingdee.yunzhijia.com/";

                // A new helper is built on every call from the current configuration, so
                // configuration changes take effect on the next lookup.
                OpenAccessHelper helper = new OpenAccessHelper(eid,
                     configFilePath, appUrl);

                rs = helper.GetPerson(type, array);
                return rs;
            }
            else
            {
                rs.success = false;
                rs.errorCode = ResManager.LoadKDString("没有配置移动平台，请在参数设置中配置", "0034086000016137", SubSystemType.BOS, new object[0]);
              
                return rs;
            }
        }

        /// <summary>
        /// Wraps the single open ID in an array and returns the first person's name, or an empty
        /// string when the lookup returns no data.
        /// </summary>
        public string GetCreatUserName(PLMContext ctx,string createUserOpenId)
        {
            string[] openId = { createUserOpenId };
            PersonResult rs = GetPerson(ctx, 1, openId);
            if (rs.data.Count > 0)
            {
                return rs.data[0].name;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns one JoinUserModel per person the service returns, in the service's order,
        /// copying name and open ID. ID is left unset.
        /// </summary>
        public List<JoinUserModel> GetCreatUserName(PLMContext ctx, string[] creatUserOpenId)
        {
            List<JoinUserModel> users = new List<JoinUserModel>();
            PersonResult rs = GetPerson(ctx, 1, creatUserOpenId);
            foreach (var item in rs.data)
            {
                users.Add(new JoinUserModel()
                {
                    userName = item.name,
                    userOpenId = item.openId
                });
            }
            return users;
        }
        /// <summary>
        /// On success, err is left untouched and the user holds the light app's username and
        /// openid.
        /// </summary>
        public CurrentUser GetUserInfo(PLMContext context,string ticket,ref string err)
        {
            CurrentUser user = new CurrentUser();
            try
            {
                string appId = "YOUR_LIGHT_APP_ID";
                // On failure, err receives the exception text and no user is returned.
                var lightApp = LightAppServiceHelper.GetLightAppWithResult(context.BOSContext, ticket, appId);
                user.userName = lightApp.data.username;
                user.openId = lightApp.data.openid;
            }
            catch(Exception ex)
            {
                err = ex.ToString();
                user = null;
            }
            return user;
        }
    }
}
