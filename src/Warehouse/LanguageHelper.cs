/*
 * Returns the passed text unchanged and ignores the key, so strings that go through it are never
 * looked up in resources.
 */
using Kingdee.BOS.Resource;

namespace Kingdee.K3.PLM.OpenApi.FileService.Warehouse
{
    public class LanguageHelper
    {
        #region 静态方法
        public static string LoadKDString(string text, string key)
        {
            return text;
        }
        #endregion

        #region 常量

        private const int SUB_SYSTEM_TYPE = 68;

        #endregion
    }
}
