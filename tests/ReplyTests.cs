/*
 * Exercises the reply, reply-deletion and user-lookup actions of the PLM handler. xUnit builds a
 * new instance for each test, so each test gets its own signed-in Site, a new random topic id and
 * two newly inserted people, the author and the reader. The Reply and DeleteReply helpers post the
 * actions with those defaults filled in. The tests check the JSON answer and, where persistence
 * matters, query T_PLM_STD_REPLY directly.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.K3.PLM.OpenApi.FileService.Tests
{
    public class ReplyTests
    {
        readonly Site site = new Site();
        readonly string author = Site.NewName("author");
        readonly string reader = Site.NewName("reader");
        /// <summary>
        /// Each test posts under its own random topic, which is why GetReplyList's totalCount of 2
        /// counts only the replies that test posted.
        /// </summary>
        readonly string topicId = Site.NewId().ToString();

        public ReplyTests()
        {
            Site.AddPerson(author, "Erin " + author);
            Site.AddPerson(reader, "Finn " + reader);
        }

        /// <summary>
        /// Null fields are dropped by Site.Post's serializer settings, so parentId and pic are sent
        /// only when given, and replyUserOpenId falls back to the author.
        /// </summary>
        JObject Reply(string content, string by = null, string parentId = null, string pic = null)
        {
            return site.Plm(new { actionName = "Reply", topicId, replyUserOpenId = by ?? author, content, parentId, pic });
        }

        /// <summary>
        /// Replies are deleted through the DeleteTopic action keyed by replyId. The id is turned
        /// into a string because callers pass both string FIDs and numeric ids.
        /// </summary>
        JObject DeleteReply(object replyId, string userOpenId)
        {
            return site.Plm(new { actionName = "DeleteTopic", replyId = replyId.ToString(), userOpenId });
        }

        [Fact]
        public void ReplySavesTheReplyWithItsPicture()
        {
            // The picture value is sent as plain text, and the test expects it back unchanged
            // without looking inside it.
            var answer = Reply("nice", pic: "png,AAEC+w==");

            Assert.Equal(0, (int)answer["code"]);
            var reply = answer["data"];
            Assert.Equal("nice", (string)reply["content"]);
            Assert.Equal("png,AAEC+w==", (string)reply["pic"]);
            Assert.Equal(topicId, (string)reply["topicId"]);
            Assert.Equal(author, (string)reply["createUserOpenId"]);
            // A reply posted without parentId reports "0" as its parent.
            Assert.Equal("0", (string)reply["parentId"]);
            // Reading FCONTENT back from the table shows that the reply was stored and not only
            // echoed in the answer.
            Assert.Equal("nice", Site.Scalar("SELECT FCONTENT FROM T_PLM_STD_REPLY WHERE FID = @p0", long.Parse((string)reply["FID"])));
        }

        [Fact]
        public void GetReplyListGivesTheRepliesInOrderWithTheirAuthorsNames()
        {
            Reply("first");
            Reply("second", by: reader);

            var answer = site.Plm(new { actionName = "GetReplyList", topicId });

            Assert.Equal(2, (int)answer["data"]["totalCount"]);
            var replies = answer["data"]["replys"];
            // Replies come back in posting order, each with the name AddPerson stored for its
            // author's open id.
            Assert.Equal(new[] { "first", "second" }, replies.Select(r => (string)r["content"]));
            Assert.Equal(new[] { "Erin " + author, "Finn " + reader }, replies.Select(r => (string)r["createUserName"]));
            // With pageCount 1, page 2 holds only the second reply, while totalCount still counts
            // every reply on the topic.
            var secondPage = site.Plm(new { actionName = "GetReplyList", topicId, page = 2, pageCount = 1 });
            Assert.Equal(2, (int)secondPage["data"]["totalCount"]);
            Assert.Equal("second", (string)secondPage["data"]["replys"].Single()["content"]);
        }

        [Fact]
        public void DeleteTopicDeletesTheAuthorsReply()
        {
            string replyId = (string)Reply("oops")["data"]["FID"];

            var answer = DeleteReply(replyId, author);

            Assert.Equal(0, (int)answer["code"]);
            // Npgsql returns count(*) as a long, hence 0L.
            Assert.Equal(0L, Site.Scalar("SELECT count(*) FROM T_PLM_STD_REPLY WHERE FID = @p0", long.Parse(replyId)));
        }

        [Fact]
        public void DeleteTopicRefusesAQuotedReplyAMissingOneAndAnotherUsersOne()
        {
            string quoted = (string)Reply("quoted")["data"]["FID"];
            // The reader quotes the first reply by passing its FID as parentId, and that is what
            // blocks its deletion below.
            Reply("quoting", by: reader, parentId: quoted);
            string plain = (string)Reply("plain")["data"]["FID"];

            Assert.Equal("当前回复已被引用，无法删除。", (string)DeleteReply(quoted, author)["msg"]);
            // A random id plus a large offset is expected to match no reply.
            Assert.Equal("回复不存在或已经删除。", (string)DeleteReply(Site.NewId() + 9000000000L, author)["msg"]);
            // This reply exists and is not quoted, but the reader is not its author.
            Assert.Equal("非回复人，无法删除。", (string)DeleteReply(plain, reader)["msg"]);
            // Both refused replies must still be in the table after the three failed deletions.
            Assert.Equal(2L, Site.Scalar("SELECT count(*) FROM T_PLM_STD_REPLY WHERE FID IN (@p0, @p1)", long.Parse(quoted), long.Parse(plain)));
        }

        [Fact]
        public void GetUserInfoGivesTheTicketsPerson()
        {
            // The ticket is the person's open id, and the answer returns the name and open id that
            // AddPerson inserted.
            var answer = site.Plm(new { actionName = "GetUserInfo", ticket = reader });

            Assert.Equal(0, (int)answer["code"]);
            Assert.Equal("Finn " + reader, (string)answer["data"]["userName"]);
            Assert.Equal(reader, (string)answer["data"]["openId"]);
        }

        [Fact]
        public void GetUserInfoWithAnUnknownTicketFails()
        {
            var answer = site.Plm(new { actionName = "GetUserInfo", ticket = Site.NewName("nobody") });

            Assert.Equal(1, (int)answer["code"]);
            Assert.Contains("Unknown ticket", (string)answer["msg"]);
            // On failure, data is present as an explicit JSON null rather than left out.
            Assert.Equal(JTokenType.Null, answer["data"].Type);
        }

        [Fact]
        public void AMissingOrEmptyKeyIsAParameterError()
        {
            // Each request either lacks a required key (content, replyId) or gives it empty or as
            // whitespace, and every one must fail with the same parameter error.
            var requests = new object[]
            {
                new { actionName = "Reply", topicId, replyUserOpenId = author },
                new { actionName = "Reply", topicId, replyUserOpenId = author, content = "" },
                new { actionName = "GetReplyList", topicId = "" },
                new { actionName = "DeleteTopic", userOpenId = author },
                new { actionName = "GetUserInfo", ticket = " " },
                new { actionName = "GetProductDetail", productId = "" },
            };
            foreach (var request in requests)
            {
                var answer = site.Plm(request);
                Assert.Equal(1, (int)answer["code"]);
                Assert.Equal("参数错误！", (string)answer["msg"]);
            }
        }
    }
}
