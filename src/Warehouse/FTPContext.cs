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
                ftpCode = value;
                // The setter expects base64 UTF-8 JSON and throws on bad input after ftpCode has
                // already been stored.
                var ftpcode = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(Convert.FromBase64String(ftpCode)));
                if (ftpcode["UserToken"] == null)
                    throw new Exception(LanguageHelper.LoadKDString("没有提供凭证！", "20170222172025"));
                if (ftpcode["LoginUrl"] == null)
                    throw new Exception(LanguageHelper.LoadKDString("没有提供站点地址！", "20170222172026"));
                if (ftpcode["WarehouseUrl"] == null)
                    throw new Exception(LanguageHelper.LoadKDString("没有提供站点地址！", "20170222172026"));
                string token = ftpcode["UserToken"].Value<string>();
                string loginurl = ftpcode["LoginUrl"].Value<string>();
                _warehouseUrl = ftpcode["WarehouseUrl"].Value<string>();
                // A missing DTSOK key reads as false.
                _isDtsOk = ftpcode["DTSOK"] != null && ftpcode["DTSOK"].Value<bool>();
                if (string.IsNullOrWhiteSpace(token))
                    throw new Exception(LanguageHelper.LoadKDString("提供凭证为空！", "2017022217208"));
                if (string.IsNullOrWhiteSpace(loginurl))
                    throw new Exception(LanguageHelper.LoadKDString("提供站点地址为空！", "20170222172029"));
                // LoginType defaults to "1" when the key is absent.
                var loginType = ftpcode["LoginType"] == null ? "1" : ftpcode["LoginType"].Value<string>();
                ServiceContext = $"LoginUrl={loginurl}&UserToken={token}&LoginType={loginType}";
            }
        }

        protected static bool _isDtsOk;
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
