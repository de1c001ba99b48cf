/*
 * Tests the light app services: login over HTTP, and the meeting and warning services called
 * directly on a session's context. Login posts its arguments as a JSON string array and reads a
 * LightAppResult. Directory seeds four directory users in three departments, one with a blank
 * name. Warnings seeds one warning message with a variable-item setting and two details, one with
 * styles and one already processed. The tests cover which data centre a login picks, department
 * grouping, user paging, meeting notices, mobile message info and items, and marking details
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class LightAppServiceTests
    {
        private const string Licence = "No feature licence: the stand-in's licence check refuses every login.";

        /// <summary>
        /// Any status other than OK fails the test before the body is read.
        /// </summary>
        private static LightAppResult Login(string service, params string[] args)
        {
            string text;
            Assert.Equal(HttpStatusCode.OK, Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub." + service + ".Login", JsonConvert.SerializeObject(args), out text));
            return JsonConvert.DeserializeObject<LightAppResult>(text);
        }

        [Fact]
        public void A_light_app_login_checks_the_password_in_the_given_data_centre_or_the_hosts_first_of_its_category()
        {
            var given = new Session();
            given.Register();
            given.AddUser(1, "ann", "pw");
            var xt = new Session();
            // A centre of category XTOnly on this host, holding the second user, who exists
            // nowhere else.
            xt.Register("FCATEGORY, FHOST", "'XTOnly', '127.0.0.1'");
            xt.AddUser(1, "bob", "pw");
            // listed first, but the wrong category or host
            new Session("0" + Guid.NewGuid().ToString("N")).Register("FHOST", "'127.0.0.1'");
            new Session("0" + Guid.NewGuid().ToString("N")).Register("FCATEGORY, FHOST", "'XTOnly', 'elsewhere'");

            // The arguments are data centre id, a comma-separated uid and url string, user name
            // and password; the right password reaches the licence refusal.
            LightAppResult right = Login("MeetingLightAppService", given.Context.DBId, "uid:1,url:http://a", "ann", "pw");
            // A wrong password is reported in Data, not in Message.
            LightAppResult wrong = Login("WarnLightAppService", given.Context.DBId, "uid:1", "ann", "no");
            // With a blank centre id, the login picks the XTOnly centre on this host, skipping the
            // two that do not match both.
            LightAppResult blank = Login("MeetingLightAppService", "", "uid:1", "bob", "pw");

            Assert.False(right.Sucess);
            Assert.Equal(Licence, right.Message);
            Assert.False(wrong.Sucess);
            Assert.Equal("The user name or the password is wrong.", wrong.Data);
            Assert.Equal(Licence, blank.Message);
        }

        private static Session Directory()
        {
            var session = new Session().LogIn();
            // d1 and d3 are both named Sales, while d2 has a blank name.
            session.Sql("INSERT INTO T_BAS_XTUSER (FUSERID, FNAME, FDEPTID, FDEPTNAME) VALUES (1, 'ann', 'd1', 'Sales'), (2, 'bob', 'd1', 'Sales'), (3, 'cy', 'd2', ''), (4, 'di', 'd3', 'Sales')");
            return session;
        }

        private static IEnumerable<string> Users(DepartmentList list)
        {
            // Flattens the departments to "name id user" strings in list order.
            return list.items.SelectMany(d => d.userItems.Select(u => d.DeptName + " " + u.UserId + " " + u.UserName));
        }

        [Fact]
        public void Departments_are_grouped_by_name_and_a_blank_one_is_other()
        {
            var meeting = new MeetingLightAppService(Directory().KDContext);

            // d1 and d3 share the name Sales and form one department under d1's id, while d2's
            // blank name shows the fixed other caption.
            Assert.Equal(new[] { "d1 Sales", "d2 其他" }, meeting.GetXTDeptList().items.Select(d => d.DeptId + " " + d.DeptName));
        }

        [Fact]
        public void A_departments_users_come_all_at_once_or_page_by_page()
        {
            var meeting = new MeetingLightAppService(Directory().KDContext);

            Assert.Equal(new[] { "Sales 1 ann", "Sales 2 bob" }, Users(meeting.GetXTUsersByDeptID("d1")));
            // Department 0 gives every user, grouped with Sales first and the blank department
            // under the other caption.
            Assert.Equal(new[] { "Sales 1 ann", "Sales 2 bob", "Sales 4 di", "其他 3 cy" }, Users(meeting.GetXTUsersByDeptID("0")));
            // From department 0 with arguments 1 and 2, this returns the second and third users of
            // the full list.
            Assert.Equal(new[] { "Sales 2 bob", "其他 3 cy" }, Users(meeting.GetXTUsersByClickMore("0", "1", "2")));
        }

        [Fact]
        public void Users_come_by_id()
        {
            // Users come in id order, each with its department's name.
            Assert.Equal(new[] { "其他 3 cy", "Sales 4 di" }, Users(new MeetingLightAppService(Directory().KDContext).GetXTUserListByUserIDs("3,4")));
        }

        [Fact]
        public void A_meeting_notice_is_stored_for_each_user_of_the_departments_and_the_users_chosen()
        {
            var session = Directory();

            // Department d1 gives users 1 and 2, the list adds 1 and 3, and user 1 is stored only
            // once.
            Assert.True(new MeetingLightAppService(session.KDContext).SendHuiyi("d1", "1,3", "ann", "at ten"));
            Assert.Equal("1,2,3", session.Scalar("SELECT group_concat(FUSERID) FROM (SELECT FUSERID FROM T_BAS_XTMEETING WHERE FSENDER='ann' AND FMESSAGE='at ten' ORDER BY FUSERID)"));
        }

        private static Session Warnings()
        {
            var session = new Session().LogIn();
            // The mobile setting has one variable item; detail a1 has a title style and a
            // captioned style, while a2 is processed and has no styles.
            session.Sql("INSERT INTO T_BAS_WARNMSG (FMSGID, FMOBILESETTING) VALUES ('m1', '{\"VariableItems\":[{\"Key\":\"who\",\"ForeColor\":\"#FF00AABB\"}]}')",
                "INSERT INTO T_BAS_WARNMSGDETAIL VALUES ('a1', 'm1', 'Low stock', 'Below 10', '2', '0', 'k1', "
                + "'{\"Styles\":[{\"Key\":\"qty\",\"Value\":\"5\",\"IsTitle\":\"true\",\"ForeColor\":\"#FF112233\",\"FontSize\":\"12\"},{\"Key\":\"who\",\"Value\":\"ann\",\"Caption\":\"Who\"}]}')",
                "INSERT INTO T_BAS_WARNMSGDETAIL VALUES ('a2', 'm1', 'Late', 'Overdue', '1', '1', 'k2', '')");
            return session;
        }

        [Fact]
        public void The_main_page_is_empty()
        {
            // A session with no warnings gives a zero count and no items.
            WarnMainPageData page = new WarnLightAppService(new Session().LogIn().KDContext).GetMainPage();

            Assert.Equal(0, page.SumWarnMsgCount);
            Assert.Empty(page.Items);
        }

        [Fact]
        public void A_messages_info_has_its_details_styles_with_short_colours_and_the_variable_items_colours()
        {
            JObject info = JObject.FromObject(new WarnLightAppService(Warnings().KDContext).GetMobileMessageInfo("m1", ""));

            // Variable items come from the mobile setting as stored, colour unchanged.
            Assert.Equal("[{'Key':'who','ForeColor':'#FF00AABB'}]", info["VariableItems"].ToString(Formatting.None).Replace('"', '\''));
            // In details the alpha prefix is cut, #FF112233 becoming #112233. The who style, with
            // no colour of its own, takes #00AABB from the variable item of the same key. Captions
            // are dropped and IsTitle becomes a boolean.
            Assert.True(JToken.DeepEquals(JToken.Parse("[{'Id':'a1','IsProcess':false,'KeyValue':'k1','Styles':[{'Key':'qty','Value':'5','IsTitle':true,'ForeColor':'#112233',"
                + "'FontSize':'12'},{'Key':'who','Value':'ann','ForeColor':'#00AABB'}]},{'Id':'a2','IsProcess':true,'KeyValue':'k2','Styles':[]}]"), info["Details"]), info.ToString());
        }

        [Fact]
        public void Without_variable_items_a_messages_info_makes_them_from_the_first_styles()
        {
            var session = Warnings();
            // m2 has no mobile setting row, so its variable items are built from its detail's
            // styles.
            session.Sql("INSERT INTO T_BAS_WARNMSGDETAIL VALUES ('b1', 'm2', '', '', '', '0', 'k', '{\"Styles\":[{\"Key\":\"a\"},{\"Key\":\"b\"},{\"Key\":\"c\"},{\"Key\":\"d\",\"Caption\":\"D\"}]}')");

            JObject info = JObject.FromObject(new WarnLightAppService(session.KDContext).GetMobileMessageInfo("m2", ""));

            // Styles without a caption get indexes 0, 1 and 2 in order, while the captioned one
            // gets 100 and keeps its caption.
            Assert.Equal(new[] { "a 0", "b 1", "c 2", "d 100 D" }, info["VariableItems"].Select(i => (i["Key"] + " " + i["Index"] + " " + i["Caption"]).Trim()));
        }

        [Fact]
        public void A_message_item_has_its_details_and_their_styles()
        {
            // The solution name and time string are passed straight through to the item.
            WarnMsgItem item = new WarnLightAppService(Warnings().KDContext).GetMsgItem("m1", "", "Stock", "today");
            WarnMsgItemDetail first = item.Details[0];

            Assert.Equal(new[] { "m1", "Stock", "today", "a1", "Low stock", "Below 10", "2", "k1" },
                new[] { item.MsgId, item.WarnSolutionName, item.CreateTimeString, first.Id, first.Title, first.Content, first.WarnLevel, first.KeyValue });
            // Item styles keep colours as stored, and a missing colour or size is empty.
            Assert.Equal(new[] { "qty 5 True #FF112233 12", "who ann False  " }, first.Styles.Select(s => string.Join(" ", s.Key, s.Value, s.IsTitle, s.ForeColor, s.FontSize)));
            Assert.True(item.Details[1].IsProcess);
            Assert.Empty(item.Details[1].Styles);
        }

        [Fact]
        public void Processing_marks_the_details_or_answers_why_not()
        {
            var session = Warnings();
            var warn = new WarnLightAppService(session.KDContext);

            // a1 exists and its status is set to 1; x9 does not, and the message names the missing
            // id.
            LightAppResult done = warn.ProcessWarnMessage("a1", "");
            LightAppResult none = warn.ProcessWarnMessage("x9", "");

            Assert.True(done.Sucess);
            Assert.Equal("process sucess", done.Message);
            Assert.Equal("1", session.Scalar("SELECT FPROCESSSTATUS FROM T_BAS_WARNMSGDETAIL WHERE FID='a1'"));
            Assert.False(none.Sucess);
            Assert.Equal("No warning message detail x9.", none.Message);
        }
    }
}
