/*
 * Saves a reply to a topic, with an optional image, and returns the saved reply as JSON.
 * ExcuteRequest requires topicId, replyUserOpenId and content, and reads optional pic and
 * parentId. It splits pic into an image type and a Base64 body, then passes everything to
 * ReplyManager.Instance.SaveReply. The saved ReplyModel becomes ReturnModel.data. ExcuteRequest
 * serializes the model, and DoAction forwards the string or returns an empty one if an exception
 * escapes.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.BOS.JSON;
using Kingdee.K3.PLM.OpenApi.FileService.Common;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Newtonsoft.Json;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;

namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class ReplyAppAction : Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper.IProductAppAction
    {
        public string DoAction(PLMContext ctx, Dictionary<string, object> postParams)
        {
            string returnResult = string.Empty;
            try
            {
                returnResult = ExcuteRequest(ctx, postParams);
            }
            catch (Exception ex)
            {   
            }
            return returnResult;
        }

        public string ExcuteRequest(PLMContext ctx, Dictionary<string, object> postParams)
        {
            ReturnModel returnModel = new ReturnModel{ code = 0, msg = "OK！" };
            if (!postParams.ContainsKey(FileServiceParamKey.topicId)  || !postParams.ContainsKey(FileServiceParamKey.replyUserOpenId)
                || !postParams.ContainsKey(FileServiceParamKey.content))
            {
                returnModel.code = 1;
                returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    ReplyModel rm = new ReplyModel();
                    string topicId = postParams[FileServiceParamKey.topicId].ToString();
                    string replyUserOpenId = postParams[FileServiceParamKey.replyUserOpenId].ToString();
                    string pic = "";
                    if (postParams.ContainsKey(FileServiceParamKey.pic))
                    {
                        pic = postParams[FileServiceParamKey.pic].ToString();
                    }
                    string content = "";
                    if (postParams.ContainsKey(FileServiceParamKey.content))
                    {
                        content = postParams[FileServiceParamKey.content].ToString();
                    }
                    // parentId stays empty when absent and is passed to SaveReply as it stands.
                    string parentId = "";
                    if (postParams.ContainsKey(FileServiceParamKey.parentId))
                    {
                        parentId = postParams[FileServiceParamKey.parentId].ToString();
                    }
                    // The pic text is split at commas. With a data URL such as
                    // "data:image/png;base64,iVBOR...", the first part becomes imgType and the
                    // second is decoded. Without a comma, including when pic is absent, there is
                    // one part, so imgType is empty and imgContent is null. Parts after the second
                    // are ignored.
                    string[] imgArray = pic.Split(',');
                    string imgType = imgArray.Length > 1 ? imgArray[0] : "";
                    // Spaces are turned into '+' before decoding, since Base64 uses '+' and never
                    // a space. Decoding runs before the blank-field check, so malformed Base64
                    // throws FormatException and ends the request with code 1 even when the other
                    // fields are valid.
                    byte[] imgContent = imgArray.Length > 1 ? Convert.FromBase64String(imgArray[1].Replace(" ", "+")) : null;
                    // Content must be non-blank even when an image is supplied.
                    if (!string.IsNullOrWhiteSpace(topicId) && !string.IsNullOrWhiteSpace(replyUserOpenId)
                        && !string.IsNullOrWhiteSpace(content))
                    {
                        // Convert.ToInt64 throws on a non-numeric topicId, which is caught below.
                        // SaveReply's return value is stored as data without a check.
                        rm = ReplyManager.Instance.SaveReply(ctx, replyUserOpenId, imgContent, content, parentId, Convert.ToInt64(topicId), imgType);
                        returnModel.data = rm;
                    }
                    else
                    {
                        returnModel.code = 1;
                        returnModel.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
                    }
                }
                catch (Exception ex)
                {
                    returnModel.code = 1;
                    returnModel.msg = ex.ToString();
                }
            }
            return KDObjectConverter.SerializeObject(returnModel);
        }
    }
}
