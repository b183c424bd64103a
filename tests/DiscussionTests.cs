/*
 * Checks the discussion actions end to end. Each test posts an action through site.Plm and reads
 * the JSON answer's code, msg and data, and where storage matters it reads the PLM tables back
 * with Site.Scalar or Count. xUnit builds a new instance for every test, so the constructor adds
 * three persons and one product before each test, and the fields keep their open IDs and product
 * ID. Most tests first open a discussion through the SaveTopic helper and then act on the FID and
 * topic ID read from its answer, so a broken SaveTopic fails them too. A code of 0 means success
 * and 1 a refusal, whose msg is compared text for text.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kingdee.K3.PLM.OpenApi.FileService.Tests
{
    public class DiscussionTests
    {
        readonly Site site = new Site();
        readonly string creator = Site.NewName("creator");
        readonly string member = Site.NewName("member");
        readonly string other = Site.NewName("other");
        /// <summary>
        /// When NewId is not negative, the sum is above int's maximum of 2147483647, so the product
        /// ID only fits a long, and the tests read it back as one.
        /// </summary>
        readonly long productId = Site.NewId() + 5000000000L;

        public DiscussionTests()
        {
            Site.AddPerson(creator, "Alice " + creator);
            Site.AddPerson(member, "Bob " + member);
            Site.AddPerson(other, "Carol " + other);
            Site.AddProduct(productId, "kettle " + productId, "1L");
        }

        /// <summary>
        /// Posts SaveTopic with defaults: creator opens it, member joins, and the content is made
        /// from the title. A null joinUsers or by falls back to its default, but an empty joinUsers
        /// is sent as it is, and the tests use that to add no members. Leaving communicateId and
        /// topicid null opens a new discussion, a communicateId adds a topic to that discussion,
        /// and both together rewrite that topic.
        /// </summary>
        JObject SaveTopic(object communicateId = null, object topicid = null, string joinUsers = null, string title = "first", string by = null)
        {
            return site.Plm(new
            {
                actionName = "SaveTopic",
                productId = productId.ToString(),
                createUserOpenId = by ?? creator,
                annotation = "png,AAEC",
                title,
                content = title + " content",
                joinUsers = joinUsers ?? member,
                communicateId,
                topicid
            });
        }

        static long Count(string table, string column, object value)
        {
            return (long)Site.Scalar("SELECT count(*) FROM " + table + " WHERE " + column + " = @p0", value);
        }

        [Fact]
        public void SaveTopicOpensADiscussionWithItsMembersAndAPinnedFirstTopic()
        {
            var answer = SaveTopic(joinUsers: member + "," + other);

            Assert.Equal(0, (int)answer["code"]);
            var data = answer["data"];
            // JToken's explicit conversions let FID be read as a long here and as a string in
            // other tests, whichever form the JSON holds it in.
            long communicateId = (long)data["FID"];
            Assert.Equal(creator, (string)data["createUserOpenId"]);
            Assert.Equal("first", (string)data["currentTopic"]["title"]);
            Assert.Equal("png,AAEC", (string)data["currentTopic"]["annotation"]);
            Assert.Equal(1, (int)data["currentTopic"]["isTop"]);
            // The members' names come back in the order their open IDs were posted, Bob before
            // Carol, and the creator is not among them.
            Assert.Equal(new[] { "Bob " + member, "Carol " + other }, data["joinUser"].Select(u => (string)u["name"]));
            Assert.Equal(2, Count("T_PLM_STD_JOINUSER", "FCOMMUNICATEID", communicateId));
            Assert.Equal(productId, (long)Site.Scalar("SELECT FPRODUCTID FROM T_PLM_STD_COMMUNICATE WHERE FID = @p0", communicateId));
        }

        [Fact]
        public void SaveTopicInADiscussionPinsTheNewTopicInPlaceOfTheOldOne()
        {
            long communicateId = (long)SaveTopic()["data"]["FID"];

            // The existing FID as communicateId adds a second topic to the same discussion rather
            // than opening another.
            var answer = SaveTopic(communicateId.ToString(), joinUsers: "", title: "second");

            Assert.Equal(0, (int)answer["code"]);
            Assert.Equal("second", (string)answer["data"]["currentTopic"]["title"]);
            // string_agg lists title:isTop pairs in FID order. Since first was saved before
            // second, "first:0,second:1" shows the old topic was unpinned and only the new one is
            // pinned.
            var pinned = Site.Scalar("SELECT string_agg(FTITLE || ':' || FISTOP, ',' ORDER BY FID) FROM T_PLM_STD_TOPIC WHERE FCOMMUNICATEID = @p0", communicateId);
            Assert.Equal("first:0,second:1", pinned);
        }

        [Fact]
        public void SaveTopicUrgingUpdatesTheTopicAndAddsTheMembers()
        {
            var first = SaveTopic()["data"];
            string topicId = (string)first["currentTopic"]["ID"];

            // Passing the existing FID and topic ID together rewrites that topic in place: it
            // keeps its ID, creator and createTime, the discussion still has one topic, and other
            // is added as a member exactly once.
            var answer = SaveTopic((string)first["FID"], topicId, joinUsers: other, title: "urged");

            var topic = answer["data"]["currentTopic"];
            Assert.Equal(topicId, (string)topic["ID"]);
            Assert.Equal("urged", (string)topic["title"]);
            Assert.Equal(creator, (string)topic["createUserOpenId"]);
            Assert.Equal((string)first["currentTopic"]["createTime"], (string)topic["createTime"]);
            Assert.Equal(1, Count("T_PLM_STD_TOPIC", "FCOMMUNICATEID", (long)first["FID"]));
            Assert.Equal("urged content", Site.Scalar("SELECT FCONTENT FROM T_PLM_STD_TOPIC WHERE FID = @p0", long.Parse(topicId)));
            Assert.Equal(1, Count("T_PLM_STD_JOINUSER", "FUSEROPENID", other));
        }

        [Fact]
        public void GetCommunicateListGivesTheUsersDiscussionsOnePageAtATime()
        {
            // Of the three discussions, other joins only the first two; the third has member
            // alone, so other's list should hold two.
            var created = SaveTopic(joinUsers: other)["data"];
            SaveTopic(by: member, joinUsers: other);
            SaveTopic(by: member, joinUsers: member);
            // The reply goes straight into the table for the first discussion's topic; the request
            // does not add it.
            Site.Exec("INSERT INTO T_PLM_STD_REPLY (FCONTENT, FTOPICID, FCREATETIME) VALUES ('r', @p0, now())", long.Parse((string)created["currentTopic"]["ID"]));

            // With page 1 and pageCount 1 the answer holds one of other's two discussions, while
            // totalCount still counts both. Its title is the product's name, not the topic's.
            var answer = site.Plm(new { actionName = "GetCommunicateList", userOpenId = other, page = 1, pageCount = 1 });

            Assert.Equal(2, (int)answer["data"]["totalCount"]);
            var discussion = answer["data"]["communicates"].Single();
            Assert.Equal((string)created["FID"], (string)discussion["FID"]);
            Assert.Equal("kettle " + productId, (string)discussion["title"]);
            Assert.Equal("Alice " + creator, (string)discussion["createUserName"]);
            Assert.Equal("first", (string)discussion["currentTopic"]["title"]);
            Assert.Equal(1, (int)discussion["total"]);
            Assert.Equal("Carol " + other, (string)discussion["joinUser"].Single()["name"]);
        }

        [Fact]
        public void GetCommunicateDetailGivesTheDiscussion()
        {
            var created = SaveTopic()["data"];

            var answer = site.Plm(new { actionName = "GetCommunicateDetail", communicateId = (string)created["FID"] });

            var data = answer["data"];
            // State 1 marks an open discussion; SetCommunicateOver sets it to 0 in the test below.
            Assert.Equal(1, (int)data["state"]);
            Assert.Equal(productId.ToString(), (string)data["productId"]);
            Assert.Equal("Alice " + creator, (string)data["createUserName"]);
            Assert.Equal("first", (string)data["currentTopic"]["title"]);
            Assert.Equal("Bob " + member, (string)data["joinUser"].Single()["name"]);
        }

        [Fact]
        public void GetTopicListPagesTheTopicsInOrderOfCreation()
        {
            string communicateId = (string)SaveTopic()["data"]["FID"];
            SaveTopic(communicateId, joinUsers: "", title: "second");
            SaveTopic(communicateId, joinUsers: "", title: "third");

            // Page 2 of size 2 skips the first two of the three topics and leaves only third,
            // while totalCount stays 3.
            var answer = site.Plm(new { actionName = "GetTopicList", communicateId, page = 2, pageCount = 2 });

            Assert.Equal(3, (int)answer["data"]["totalCount"]);
            var topic = answer["data"]["topics"].Single();
            Assert.Equal("third", (string)topic["title"]);
            Assert.Equal("Alice " + creator, (string)topic["createUsername"]);
            // createTime must be text in yyyy-MM-dd HH:mm:ss form, with no T, fraction or offset.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)topic["createTime"]);
        }

        [Fact]
        public void SetTopicTopPinsThatTopicAlone()
        {
            var first = SaveTopic()["data"];
            string communicateId = (string)first["FID"];
            SaveTopic(communicateId, joinUsers: "", title: "second");

            // Pinning the older topic unpins second, so the topics come back in creation order
            // with isTop 1 and then 0.
            var answer = site.Plm(new { actionName = "SetTopicTop", communicateId, topicId = (string)first["currentTopic"]["ID"] });

            Assert.Equal(0, (int)answer["code"]);
            Assert.Equal(new[] { 1, 0 }, answer["data"]["topics"].Select(t => (int)t["isTop"]));
        }

        [Fact]
        public void SetCommunicateOverClosesTheDiscussionForItsCreatorOnly()
        {
            string communicateId = (string)SaveTopic()["data"]["FID"];

            // A member who did not create the discussion is refused and FSTATE stays 1; only the
            // creator's request sets it to 0.
            var refused = site.Plm(new { actionName = "SetCommunicateOver", communicateId, userOpenId = member });
            Assert.Equal(1, (int)refused["code"]);
            Assert.Equal("非创建人无法结束沟通！", (string)refused["msg"]);
            Assert.Equal(1, Site.Scalar("SELECT FSTATE FROM T_PLM_STD_COMMUNICATE WHERE FID = @p0", long.Parse(communicateId)));

            var closed = site.Plm(new { actionName = "SetCommunicateOver", communicateId, userOpenId = creator });
            Assert.Equal(0, (int)closed["code"]);
            Assert.Equal(0, Site.Scalar("SELECT FSTATE FROM T_PLM_STD_COMMUNICATE WHERE FID = @p0", long.Parse(communicateId)));
        }

        [Fact]
        public void SetJoinUserAddsWithTypeOneAndRemovesOtherwise()
        {
            long communicateId = (long)SaveTopic()["data"]["FID"];

            // Type "1" adds the open ID as a member. Type "0" below removes the listed members,
            // and its comma-separated list removes both at once.
            site.Plm(new { actionName = "SetJoinUser", communicateId, joinUserOpenId = other, type = "1" });
            Assert.Equal(2, Count("T_PLM_STD_JOINUSER", "FCOMMUNICATEID", communicateId));

            var answer = site.Plm(new { actionName = "SetJoinUser", communicateId, joinUserOpenId = member + "," + other, type = "0" });
            Assert.Equal(0, (int)answer["code"]);
            Assert.Equal(0, Count("T_PLM_STD_JOINUSER", "FCOMMUNICATEID", communicateId));
        }

        [Fact]
        public void AMissingOrEmptyKeyIsAParameterError()
        {
            // Each request lacks one key or sends it blank. The first SaveTopic has no title, the
            // second a title of one space, SetTopicTop has no topicId and SetJoinUser has no type.
            // Every one must get code 1 with the parameter-error message.
            var requests = new object[]
            {
                new { actionName = "SaveTopic", productId = "1", createUserOpenId = creator, annotation = "png,AAEC", content = "c" },
                new { actionName = "SaveTopic", productId = "1", createUserOpenId = creator, annotation = "png,AAEC", content = "c", title = " " },
                new { actionName = "GetCommunicateList", userOpenId = "" },
                new { actionName = "GetCommunicateDetail" },
                new { actionName = "GetTopicList", communicateId = "" },
                new { actionName = "SetTopicTop", communicateId = "1" },
                new { actionName = "SetCommunicateOver", communicateId = "1", userOpenId = "" },
                new { actionName = "SetJoinUser", communicateId = "1", joinUserOpenId = member },
            };
            foreach (var request in requests)
            {
                var answer = site.Plm(request);
                Assert.Equal(1, (int)answer["code"]);
                Assert.Equal("参数错误！", (string)answer["msg"]);
            }
        }

        [Fact]
        public void SaveTopicByAnUnsynchronizedCreatorSavesNothing()
        {
            string stranger = Site.NewName("stranger");
            // A person added with synchronized false may not open a discussion, and nothing is
            // stored for the product.
            Site.AddPerson(stranger, "Dan", synchronized: false);

            var answer = SaveTopic(by: stranger);

            Assert.Equal(1, (int)answer["code"]);
            Assert.Equal("单前用户未进行cloud同步，不可创建沟通！", (string)answer["msg"]);
            Assert.Equal(0, Count("T_PLM_STD_COMMUNICATE", "FPRODUCTID", productId));
        }

        [Fact]
        public void SetTopicTopWithATopicOfAnotherDiscussionFails()
        {
            string communicateId = (string)SaveTopic()["data"]["FID"];
            // A second SaveTopic without communicateId opens a separate discussion, so its topic
            // does not belong to the first one, and pinning it there fails.
            string foreignTopic = (string)SaveTopic(title: "elsewhere")["data"]["currentTopic"]["ID"];

            var answer = site.Plm(new { actionName = "SetTopicTop", communicateId, topicId = foreignTopic });

            Assert.Equal(1, (int)answer["code"]);
            Assert.Equal("查找话题失败！", (string)answer["msg"]);
        }
    }
}
