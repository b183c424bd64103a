/*
 * Holds process-wide file warehouse settings in static fields. Assigning FtpCode decodes a base64
 * UTF-8 JSON object and requires UserToken, LoginUrl and WarehouseUrl. It stores the warehouse URL
 * and DTS flag, then builds ServiceContext, so FtpCode must be set before ServiceContext,
 * WarehouseUrl or IsDTSOK are read. Every reader shares this state, so a later assignment replaces
 * it for all callers.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.PLM.OpenApi.FileService.Warehouse
{
    public class FTPContext
    {
        static string ftpCode;

        public static string FtpCode
        {
            get
            {
                return ftpCode;
            }
            set
            {
                // The raw code is kept even if a check below throws. Any fields assigned before
                // the failing check keep their new values.
                ftpCode = value;
                var code = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(Convert.FromBase64String(ftpCode)));
                if (code["UserToken"] == null)
                    throw new Exception(LanguageHelper.LoadKDString("没有提供凭证！", "20170222172025"));
                if (code["LoginUrl"] == null)
                    throw new Exception(LanguageHelper.LoadKDString("没有提供站点地址！", "20170222172026"));
                if (code["WarehouseUrl"] == null)
                    throw new Exception(LanguageHelper.LoadKDString("没有提供站点地址！", "20170222172026"));
                string token = code["UserToken"].Value<string>();
                string loginUrl = code["LoginUrl"].Value<string>();
                _warehouseUrl = code["WarehouseUrl"].Value<string>();
                // DTSOK is optional and counts as false when absent.
                _isDtsOk = code["DTSOK"] != null && code["DTSOK"].Value<bool>();
                // Presence was checked above; these checks reject blank values. WarehouseUrl is
                // checked only for presence.
                if (string.IsNullOrWhiteSpace(token))
                    throw new Exception(LanguageHelper.LoadKDString("提供凭证为空！", "2017022217208"));
                if (string.IsNullOrWhiteSpace(loginUrl))
                    throw new Exception(LanguageHelper.LoadKDString("提供站点地址为空！", "20170222172029"));
                // LoginType defaults to 1. For example, token t and login URL u give
                // LoginUrl=u&UserToken=t&LoginType=1, with values inserted as they stand.
                var loginType = code["LoginType"] == null ? "1" : code["LoginType"].Value<string>();
                ServiceContext = $"LoginUrl={loginUrl}&UserToken={token}&LoginType={loginType}";
            }
        }

        protected static bool _isDtsOk;
        /// <summary>
        /// The setter is protected, so only FtpCode or derived classes change the flag.
        /// </summary>
        public static bool IsDTSOK
        {
            get
            {
                return _isDtsOk;
            }
            protected set
            {
                _isDtsOk = value;
            }
        }
        public static string ServiceContext;
        public static string UserToken;
        public static string LoginUrl;

        protected static string _warehouseUrl;

        public static string WarehouseUrl
        {
            get
            {
                return _warehouseUrl;
            }
            protected set
            {
                _warehouseUrl = value;
            }
        }

    }
}
