using Kingdee.BOS.Resource;

namespace Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper
{
    public class ResponseJsonHelper
    {
        /// <summary>
        /// 认证失败返回信息
        /// </summary>
        /// <returns></returns>
        public string GetAuthenticationFailedJson()
        {
            // Builds one of the two fixed error payloads that PLMHandler writes when
            // authentication fails or an exception escapes dispatch. Each is JSON with Result 1,
            // an ErrorMessage and an empty DataSet, a different shape from the code/msg
            // ReturnModel used by the actions.
            var returnResult = new { Result = 1, ErrorMessage = ResManager.LoadKDString("认证失败!", "0034086000016130", SubSystemType.PLM), DataSet = string.Empty };
            return Newtonsoft.Json.JsonConvert.SerializeObject(returnResult);
        }

        /// <summary>
        /// 返回异常
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public string GetExceptionJson(System.Exception ex)
        {
            // The full exception text becomes ErrorMessage, stack trace included.
            var returnResult = new { Result = 1, ErrorMessage = ex.ToString(), DataSet = string.Empty };
            return Newtonsoft.Json.JsonConvert.SerializeObject(returnResult);
        }


    }
}
