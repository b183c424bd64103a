/*
 * Handles a request that posts a topic into a product's communication thread. It can create a new
 * thread with its first topic, add a topic to an existing thread, or update an existing topic.
 * DoAction forwards to ExcuteRequest, which validates the posted keys, decodes the annotation
 * image, checks that the creator is synchronized with the cloud user directory, and runs the
 * database writes inside one transaction scope. Every outcome is returned as a serialized
 * ReturnModel with code 0 or 1. On success the response holds the thread header, the topic as read
 * back from its saved row, and the resolved participant profiles.
 */
using System;
using System.Collections.Generic;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Kingdee.K3.PLM.OpenApi.FileService.Model;
using Kingdee.BOS.Resource;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.App.Data;
using Kingdee.K3.PLM.OpenApi.FileService.Manager;
using Kingdee.XT.Open.Result;
using System.Transactions;
namespace Kingdee.K3.PLM.OpenApi.FileService.AppAction
{
    public class SaveTopicAppAction : HandlerHelper.IProductAppAction
    {
        /// <summary>
        /// Any exception that escapes ExcuteRequest is swallowed here, and the caller then receives
        /// an empty string instead of JSON. A null postParams is one example, because the key
        /// checks run before ExcuteRequest's own try.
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
        /// 新增主题
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="postParams"></param>
        /// <returns></returns>
        public string ExcuteRequest(PLMContext ctx, Dictionary<string, object> postParams)
        {
            // Starts as success; each failure path below overwrites code with 1 and msg with a
            // localized text or the exception text.
            ReturnModel result = new ReturnModel();
            result.code = 0;
            result.msg = "OK！";
            // Only the presence of the five keys is checked here; emptiness is checked later,
            // after the values are read.
            if (!postParams.ContainsKey("productId") || !postParams.ContainsKey("createUserOpenId") || !postParams.ContainsKey("annotation")
                || !postParams.ContainsKey("title") || !postParams.ContainsKey("content"))
            {
                result.code = 1;
                result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
            }
            else
            {
                try
                {
                    string productId = postParams["productId"].ToString();
                    string createUserOpenId = postParams["createUserOpenId"].ToString();
                    // The annotation is trimmed so that a whitespace-only value counts as empty in
                    // the check below.
                    string annotation = postParams["annotation"].ToString().Trim();
                    string title = postParams["title"].ToString();
                    string content = postParams["content"].ToString();
                    // communicateId, topicid and joinUsers are optional and default to empty.
                    // communicateId chooses between creating a thread and reusing one, and topicid
                    // chooses between adding a topic and updating one.
                    string communicateId = "";
                    if (postParams.ContainsKey("communicateId"))
                    {
                        communicateId = postParams["communicateId"].ToString();
                    }
                    string topicid = "";
                    if (postParams.ContainsKey("topicid"))
                    {
                        topicid = postParams["topicid"].ToString();
                    }

                    string joinUsers = "";
                    if (postParams.ContainsKey("joinUsers"))
                    {
                        joinUsers = postParams["joinUsers"].ToString();
                    }
                    // An absent or empty joinUsers still splits into one empty string, so the
                    // join-user save and the profile lookup receive a one-element array rather
                    // than an empty one.
                    string[] joinUserArr = joinUsers.Split(',');
                    // The annotation is expected as "<type>,<data>":
                    // "data:image/png;base64,<data>" gives pictype "data:image/png;base64" and the
                    // decoded bytes of <data>. With no comma, pictype is empty and the bytes are
                    // null.
                    string[] annotationArr = annotation.Split(',');
                    string pictype = annotationArr.Length > 1 ? annotationArr[0] : "";
                    // Spaces are turned back into '+' because URL-decoding the form body turns '+'
                    // into spaces, which would break the base64. A malformed value throws here,
                    // before validation, and becomes an error response through the catch below.
                    byte[] annotationBytes = annotationArr.Length > 1 ? Convert.FromBase64String(annotationArr[1].Replace(" ", "+")) : null;

                    if (!string.IsNullOrWhiteSpace(productId) && !string.IsNullOrWhiteSpace(createUserOpenId) && !string.IsNullOrWhiteSpace(annotation)
                        && !string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(content))
                    { // 非空 合法
                        // The creator must already be synchronized with the cloud user directory;
                        // otherwise nothing is written and code 1 is returned.
                        if (CloudHubUserManager.Instance.IsSynchronized(ctx, createUserOpenId) == false)
                        {
                            result.code = 1;
                            result.msg = ResManager.LoadKDString("单前用户未进行cloud同步，不可创建沟通！", "0034086000016128", SubSystemType.PLM);
                        }
                        else
                        {
                            // Complete is called only at the end of this block, so an exception in
                            // any branch leaves the scope uncompleted. The branch where the thread
                            // save returns null still reaches Complete.
                            using (KDTransactionScope scope = new KDTransactionScope(TransactionScopeOption.Required))
                            {
                                Model.CommunicateModel returnData = new Model.CommunicateModel();
                                // With no communicateId a new thread is created for the product,
                                // and msgType 1 is passed to SaveTopic; the existing-thread path
                                // passes 0 instead.
                                if (string.IsNullOrWhiteSpace(communicateId))
                                {
                                    //新增沟通 新增主题
                                    //1成功创建沟通时 发消息
                                    //2:文件 3：催办  4：新增话题
                                    int msgType = 1;
                                    // A non-numeric productId throws FormatException here, which
                                    // is reported through the outer catch.
                                    long productIdToLong = Convert.ToInt64(productId);
                                    DynamicObject communicate = (new CommunicateManager()).SaveCommunicate(ctx, createUserOpenId, productIdToLong);
                                    if (communicate == null)
                                    {
                                        result.code = 1;
                                        result.msg = ResManager.LoadKDString("保存沟通失败！", "0034086000016129", SubSystemType.PLM);
                                    }
                                    else
                                    {
                                        //增加主题的参与人
                                        JoinUserManager joinUserManager = new JoinUserManager();
                                        // Participants are saved against the new thread's ID
                                        // before the topic is saved, both inside the same scope.
                                        joinUserManager.SaveJoinUser(ctx, joinUserArr, Convert.ToInt64(communicate["ID"]));


                                        DynamicObject topic = (new TopicManager()).SaveTopic(ctx, title, content, annotationBytes, createUserOpenId, Convert.ToInt64(communicate["ID"]), msgType, pictype);
                                        // The header is read back from the saved row, so the
                                        // response carries values assigned on save, such as the ID
                                        // and the creation time formatted as "yyyy-MM-dd
                                        // HH:mm:ss".
                                        returnData.FID = communicate["ID"] == null ? "" : communicate["ID"].ToString();
                                        returnData.FMasterID = communicate["msterID"] == null ? "" : communicate["msterID"].ToString();
                                        returnData.createTime = communicate["CreateTime"] == null ? "" : Convert.ToDateTime(communicate["CreateTime"]).ToString("yyyy-MM-dd HH:mm:ss");
                                        returnData.createUserOpenId = communicate["CreateTime"] == null ? "" : communicate["CreatUserOpenID"].ToString();

                                        // The annotation is rebuilt in the same "<type>,<base64>"
                                        // form it arrived in, and it is empty when either the
                                        // stored bytes or the stored type is null. The same
                                        // mapping is repeated in both branches below.
                                        returnData.currentTopic = new TopicModel()
                                        {
                                            ID = topic["ID"] == null ? "" : topic["ID"].ToString(),
                                            annotation = topic["Annotation"] == null || topic["PICTYPE"] == null ? "" : topic["PICTYPE"] + "," + Convert.ToBase64String((byte[])topic["Annotation"]),
                                            content = topic["Content"] == null ? "" : topic["Content"].ToString(),
                                            createTime = topic["CreateTime"] == null ? "" : Convert.ToDateTime(topic["CreateTime"]).ToString("yyyy-MM-dd HH:mm:ss"),
                                            createUserOpenId = topic["CreatUserOpenID"] == null ? "" : topic["CreatUserOpenID"].ToString(),
                                            isTop = topic["IsTop"] == null ? 0 : int.Parse(topic["IsTop"].ToString()),
                                            title = topic["Title"] == null ? "" : topic["Title"].ToString()
                                        };
                                        // Profiles are looked up for the posted participant list,
                                        // not for the rows just saved, and each one's photoUrl is
                                        // copied into the response as avatarUrl.
                                        PersonResult userResult = CloudHubUserManager.Instance.GetPerson(ctx, 1, joinUserArr);

                                        returnData.joinUser = new List<ReturnUserModel>();
                                        foreach (var user in userResult.data)
                                        {
                                            returnData.joinUser.Add(new ReturnUserModel()
                                            {
                                                name = user.name,
                                                openId = user.openId,
                                                avatarUrl = user.photoUrl
                                            });
                                        }

                                        result.data = returnData;
                                    }
                                }
                                else
                                {
                                    //沟通或是催办
                                    int msgType = 0;//1成功创建沟通时 发消息 2:文件 3：催办  4：新增话题
                                    // An existing thread is reused: its header is loaded and
                                    // copied into the response, and msgType 0 is passed when a new
                                    // topic is saved.
                                    long communicateIdToLong = Convert.ToInt64(communicateId);
                                    Model.CommunicateModel tempCommunicateModel = (new CommunicateManager()).GetCommunicateDetail(ctx, communicateIdToLong);
                                    returnData.FID = tempCommunicateModel.FID;
                                    returnData.FMasterID = tempCommunicateModel.FMasterID;
                                    returnData.createTime = tempCommunicateModel.createTime;
                                    returnData.createUserOpenId = tempCommunicateModel.createUserOpenId;
                                    // Without topicid, a new topic is added to the thread and then
                                    // pinned.
                                    if (string.IsNullOrWhiteSpace(topicid))
                                    {
                                        //增加主题的参与人
                                        JoinUserManager joinUserManager = new JoinUserManager();
                                        joinUserManager.SaveJoinUser(ctx, joinUserArr, communicateIdToLong);
                                        DynamicObject topic = (new TopicManager()).SaveTopic(ctx, title, content, annotationBytes, createUserOpenId, communicateIdToLong, msgType, pictype);
                                        returnData.currentTopic = new TopicModel()
                                        {
                                            ID = topic["ID"] == null ? "" : topic["ID"].ToString(),
                                            annotation = topic["Annotation"] == null || topic["PICTYPE"] == null ? "" : topic["PICTYPE"] + "," + Convert.ToBase64String((byte[])topic["Annotation"]),
                                            content = topic["Content"] == null ? "" : topic["Content"].ToString(),
                                            createTime = topic["CreateTime"] == null ? "" : Convert.ToDateTime(topic["CreateTime"]).ToString("yyyy-MM-dd HH:mm:ss"),
                                            createUserOpenId = topic["CreatUserOpenID"] == null ? "" : topic["CreatUserOpenID"].ToString(),
                                            isTop = topic["IsTop"] == null ? 0 : int.Parse(topic["IsTop"].ToString()),
                                            title = topic["Title"] == null ? "" : topic["Title"].ToString()
                                        };
                                        PersonResult userResult = CloudHubUserManager.Instance.GetPerson(ctx, 1, joinUserArr);
                                        returnData.joinUser = new List<ReturnUserModel>();
                                        foreach (var user in userResult.data)
                                        {
                                            returnData.joinUser.Add(new ReturnUserModel()
                                            {
                                                name = user.name,
                                                openId = user.openId,
                                                avatarUrl = user.photoUrl
                                            });
                                        }

                                        // The boolean result and the message from SetTopicTop are
                                        // not inspected. isTop in the response is set to 1
                                        // directly rather than read back from the row.
                                        string tempMsg = "";
                                        TopicManager topicManager = new TopicManager();
                                        topicManager.SetTopicTop(ctx, Convert.ToInt64(communicateId), Convert.ToInt64(returnData.currentTopic.ID), ref tempMsg);
                                        returnData.currentTopic.isTop = 1;
                                    }
                                    else
                                    {
                                        //沟通催办回复
                                        //增加主题的参与人
                                        JoinUserManager joinUserManager = new JoinUserManager();
                                        joinUserManager.SaveJoinUser(ctx, joinUserArr, communicateIdToLong);
                                        // With topicid, the existing topic's title, content and
                                        // annotation are replaced. The topic is not pinned again,
                                        // and the creator's ID is not passed.
                                        DynamicObject topic = (new TopicManager()).UpdateTopic(ctx, title, content, annotationBytes, Convert.ToInt64(topicid), pictype);
                                        returnData.currentTopic = new TopicModel()
                                        {
                                            ID = topic["ID"] == null ? "" : topic["ID"].ToString(),
                                            annotation = topic["Annotation"] == null || topic["PICTYPE"] == null ? "" : topic["PICTYPE"] + "," + Convert.ToBase64String((byte[])topic["Annotation"]),
                                            content = topic["Content"] == null ? "" : topic["Content"].ToString(),
                                            createTime = topic["CreateTime"] == null ? "" : Convert.ToDateTime(topic["CreateTime"]).ToString("yyyy-MM-dd HH:mm:ss"),
                                            createUserOpenId = topic["CreatUserOpenID"] == null ? "" : topic["CreatUserOpenID"].ToString(),
                                            isTop = topic["IsTop"] == null ? 0 : int.Parse(topic["IsTop"].ToString()),
                                            title = topic["Title"] == null ? "" : topic["Title"].ToString()
                                        };
                                        PersonResult userResult = CloudHubUserManager.Instance.GetPerson(ctx, 1, joinUserArr);
                                        returnData.joinUser = new List<ReturnUserModel>();
                                        foreach (var user in userResult.data)
                                        {
                                            returnData.joinUser.Add(new ReturnUserModel()
                                            {
                                                name = user.name,
                                                openId = user.openId,
                                                avatarUrl = user.photoUrl
                                            });
                                        }
                                    }

                                    // Reached in both existing-thread cases; the new-thread path
                                    // sets data itself, and only when the thread save succeeded.
                                    result.data = returnData;
                                }
                                scope.Complete();
                            }
                        }

                    }
                    else
                    { //数据不合规
                        // Reached when any required value is empty or whitespace after reading.
                        result.code = 1;
                        result.msg = ResManager.LoadKDString("参数错误！", "0034086000016127", SubSystemType.PLM);
                    }
                }
                catch (Exception ex)
                {
                    result.code = 1;
                    // Any exception returns code 1 with the full exception text as msg. Bad
                    // numbers, bad base64 and a null row returned by a manager all end here.
                    result.msg = ex.ToString();
                }
            }
            // Every path that reaches this line returns the ReturnModel serialized as a string.
            return KDObjectConverter.SerializeObject(result);
        }
    }
}
