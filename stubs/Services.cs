// Stand-ins for the host's services that this plug-in calls: its system parameters, the mobile
// collaboration platform (person directory and light-app sign-in) and the file warehouse's address.
// The platform is answered from the stand-in's own directory table T_STUB_PERSON; nothing here calls
// an outside address.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.Common.Core.Utility;
using Kingdee.XT.Open.Model;
using Kingdee.XT.Open.Result;
using Npgsql;

namespace Kingdee.BOS.ServiceHelper
{
    public static class SystemParameterServiceHelper
    {
        /// <summary>
        /// The named parameter's fields, from the site's settings named "parameter:field"; null when
        /// the site sets none.
        /// </summary>
        public static DynamicObject Load(Context ctx, long orgId, long bookId, string parameterName, long userId, bool loadAll)
        {
            DynamicObject parameter = null;
            string prefix = parameterName + ":";
            foreach (string key in ConfigurationManager.AppSettings.AllKeys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                parameter = parameter ?? new DynamicObject();
                parameter[key.Substring(prefix.Length)] = ConfigurationManager.AppSettings[key];
            }
            return parameter;
        }
    }

    public class LightAppUser
    {
        public string username { get; set; }
        public string openid { get; set; }
    }

    public class LightAppResult
    {
        public LightAppUser data { get; set; }
    }

    /// <summary>The platform's light-app sign-in: the ticket names a person's open ID in the directory.</summary>
    public static class LightAppServiceHelper
    {
        public static LightAppResult GetLightAppWithResult(Context ctx, string ticket, string appId)
        {
            PersonInfo person = Kingdee.XT.Open.OpenAccessHelper.FindPersons(new[] { ticket }).FirstOrDefault();
            if (person == null)
            {
                throw new Exception("Unknown ticket: " + ticket);
            }
            return new LightAppResult { data = new LightAppUser { username = person.name, openid = person.openId } };
        }
    }
}

namespace Kingdee.XT.Open.Model
{
    public class PersonInfo
    {
        public string name { get; set; }
        public string openId { get; set; }
        public string photoUrl { get; set; }
    }
}

namespace Kingdee.XT.Open.Result
{
    public class PersonResult
    {
        public bool success { get; set; }
        public string errorCode { get; set; }
        public List<PersonInfo> data { get; set; }
    }
}

namespace Kingdee.XT.Open
{
    /// <summary>The platform's person directory, answered from T_STUB_PERSON.</summary>
    public class OpenAccessHelper
    {
        public OpenAccessHelper(string eid, string keyFile, string appUrl)
        {
        }

        /// <summary>The persons of the open IDs found in the directory, in the order asked.</summary>
        public PersonResult GetPerson(int type, string[] openIds)
        {
            return new PersonResult { success = true, data = FindPersons(openIds) };
        }

        internal static List<PersonInfo> FindPersons(string[] openIds)
        {
            var rows = PLMDBUtils.Query("SELECT FOPENID, FNAME, FPHOTOURL FROM T_STUB_PERSON WHERE FOPENID = ANY(@ids)",
                new[] { new NpgsqlParameter("ids", openIds) }, () => new DynamicObject());
            return openIds.Select(id => rows.FirstOrDefault(r => id == (string)r["FOPENID"])).Where(r => r != null)
                .Select(r => new PersonInfo { openId = (string)r["FOPENID"], name = (string)r["FNAME"], photoUrl = (string)r["FPHOTOURL"] })
                .ToList();
        }
    }
}

namespace Kingdee.K3.PLM.CFG.Common.BusinessEntity.Manager.PhysicalFile
{
    public class WarehouseManager
    {
        public static readonly WarehouseManager Instance = new WarehouseManager();

        /// <summary>The file warehouse's URL: the site's setting WarehouseUrl.</summary>
        public string GetCurrentWarehouseUrl(PLMContext ctx)
        {
            return ConfigurationManager.AppSettings["WarehouseUrl"];
        }
    }
}
