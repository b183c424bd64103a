/*
 * Ends a communication thread on behalf of a user. DoAction forwards to ExcuteRequest, which
 * requires communicateId and userOpenId and passes them to CommunicateManager.SetCommunicateOver.
 * It returns a serialized ReturnModel with code 0 on success, or code 1 with the manager's message
 * or the exception text on failure.
 */
using System;
using System.Collections.Generic;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.BOS.Resource;
using Kingdee.BOS.JSON;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;
namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class SetCommunicateOverAppAction : HandlerHelper.IProductAppAction
    {
        /// <summary>
        /// Exceptions that escape ExcuteRequest, such as those from a null postParams, are
        /// swallowed, and an empty string is returned.
        /// </summary>
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            string msg = string.Empty;

            try
            {
                msg = ExcuteRequest(ctx, postParams);
            }
            catch
            {

            }
            return msg;
        }
        /// <summary>
        /// 结束沟通
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="postParams"></param>
        /// <returns></returns>
        public string ExcuteRequest(PLMContext ctx, Dictionary<string, object> postParams)
        {
            ReturnModel result = new ReturnModel();
            result.code = 0;
            result.msg = "OK！";
            if (!postParams.ContainsKey("communicateId") || !postParams.ContainsKey("userOpenId"))
            {
                result.code = 1;
                result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    string communicateId = postParams["communicateId"].ToString();
                    string userOpenId = postParams["userOpenId"].ToString();

                    // Both values must be non-whitespace. A non-numeric communicateId throws in
                    // Convert.ToInt64 and is reported by the catch below.
                    if (!string.IsNullOrWhiteSpace(communicateId) && !string.IsNullOrWhiteSpace(userOpenId))
                    {
                        string msg = "";
                        // The manager reports failure by returning false and filling msg, and that
                        // message becomes the response text verbatim.
                        if ((new CommunicateManager()).SetCommunicateOver(ctx, Convert.ToInt64(communicateId), userOpenId, ref msg) == false)
                        {
                            result.code = 1;
                            result.msg = msg;
                        }
                        else
                        {
                            result.code = 0;
                            result.msg = "OK！";
                           
                        }
                    }
                    else
                    {
                        result.code = 1;
                        result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
                    }
                }
                catch (Exception ex)
                {
                    result.code = 1;
                    // The full exception text, not a localized message, is returned as msg.
                    result.msg = ex.ToString();
                }

            }
            return KDObjectConverter.SerializeObject(result);
        }
    }
}
