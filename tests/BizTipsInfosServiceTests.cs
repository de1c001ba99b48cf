/*
 * Tests the business-tips service, which stores tips and survey questions for each host. It reads
 * them back by date, by tip and by read state. One logged-in Session is shared by all the tests
 * through a static field, and each test instance gets a random host so tips from different tests
 * do not mix. In-process calls and remote JSON calls over HTTP are both checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Kingdee.BOS.BizTipsInfo;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class BizTipsInfosServiceTests
    {
        private static readonly Session session = new Session().LogIn();
        private readonly BizTipsInfosService tips = new BizTipsInfosService(session.KDContext);
        private readonly string host = Guid.NewGuid().ToString("N");

        [Fact]
        public void Saves_reads_and_updates_the_tips_of_a_business_host()
        {
            DateTime before = DateTime.Now.AddSeconds(-1);
            // A host with no tips gives DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, tips.GetBizTipsLastDate(host));

            // Saving answers with a map from each tip id to a saved flag.
            JToken saved = session.Call("BizTipsInfosService.SaveBizTipsInfos", host, new[] { Session.Typed(new KDBizTipsInfos { Id = "t1", Title = "Backup" }), Session.Typed(new KDBizTipsInfos { Id = "t2", Title = "Upgrade" }) });
            // Only t1 is marked read, through the field name IsRead.
            bool read = tips.UpdateBizTipsInfosField(host, new KDBatchUpdateParameter { Ids = new List<string> { "t1" }, Field = "IsRead", Value = "true" });
            IDictionary<string, IBizTipsInfos> all = tips.GetBizTipsInfos(host, new KDBizTipsQueryParameter());

            Assert.Equal("{\"t1\":true,\"t2\":true}", saved.ToString(Newtonsoft.Json.Formatting.None));
            Assert.True(read);
            Assert.True(tips.GetBizTipsLastDate(host) >= before);
            Assert.Equal(new[] { "t1:True", "t2:False" }, all.Values.OrderBy(t => t.Id).Select(t => t.Id + ":" + t.IsRead));
            // A start date one minute ahead leaves out both tips.
            Assert.Empty(tips.GetBizTipsInfos(host, new KDBizTipsQueryParameter { StartDate = DateTime.Now.AddMinutes(1) }));
            Assert.Empty(tips.GetBizTipsInfos("another", new KDBizTipsQueryParameter()));
            // An unknown field name, or an id with no tip, gives false.
            Assert.False(tips.UpdateBizTipsInfosField(host, new KDBatchUpdateParameter { Ids = new List<string> { "t1" }, Field = "FHOST", Value = "x" }));
            Assert.False(tips.UpdateBizTipsInfosField(host, new KDBatchUpdateParameter { Ids = new List<string> { "none" }, Field = "Title", Value = "x" }));
        }

        [Fact]
        public void Gives_the_questions_of_a_tip_still_to_answer()
        {
            tips.SaveInvestigates(host, new List<KDBizTipsInvestigate>
            {
                new KDBizTipsInvestigate { Id = "q1", TipId = "t1", Question = "Useful?" },
                new KDBizTipsInvestigate { Id = "q2", TipId = "t1", Question = "Clear?", Answer = "yes" },
                new KDBizTipsInvestigate { Id = "q3", TipId = "t2", Question = "Read?" }
            });

            // q2 already has an answer and q3 belongs to t2, so only q1 is still open for t1.
            Assert.Equal(new[] { "q1" }, tips.GetInvestigates(host, new KDBizTipInvestigateQueryParameter { TipId = "t1" }).Keys);
        }

        private static JToken Remote(string method, string body)
        {
            string text;
            // The reply body comes back through the out parameter, and any status other than OK
            // fails the test here.
            Assert.Equal(HttpStatusCode.OK, Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.BizTipsInfosService." + method, body, out text));
            return JToken.Parse(text);
        }

        [Fact]
        public void Remote_callers_save_and_read_tips_and_questions_as_JSON()
        {
            string id = Guid.NewGuid().ToString("N");

            // Each body is a JSON array of arguments; here the only argument is the list to save.
            JToken saved = Remote("SaveRemoteBizTipsInfos", "[[{\"Id\":\"" + id + "\",\"Title\":\"Remote\"}]]");
            JToken asked = Remote("SaveRemoteInvestigates", "[[{\"Id\":\"" + id + "\",\"TipId\":\"" + id + "\",\"Question\":\"Why?\"}]]");
            JToken read = Remote("GetRemoteBizTipsInfos", "[{\"StartDate\":\"2000-01-01\"}]");

            Assert.True((bool)saved[id]);
            Assert.True((bool)asked[id]);
            Assert.Equal("Remote", (string)read[id]["Title"]);
            // This method takes no arguments, so the body is empty.
            Assert.True((DateTime)Remote("GetRemoteBizTipsLastDate", "") > DateTime.Now.AddMinutes(-1));
        }
    }
}
