/*
 * Drives the QR code service over HTTP through `Host.Post` and reads each JSON reply, and calls
 * the mobile menu services directly on the session's context. `RegisterMobile` marks the test's
 * data centre as mobile-enabled for the request host. It can also store the cloud service host
 * that issuing a code needs. `Dispose` clears the mobile flag after each test, so a test sees a
 * mobile data centre only if it registers one itself. The first test depends on its call order:
 * the code is issued, the ticket is polled too early, the scan is called back with ticket T1, and
 * the ticket is polled again.
 */
using System;
using System.Linq;
using System.Net;
using Kingdee.BOS.Core.Objects.WeiXin;
using Kingdee.BOS.ServiceFacade.ServicesStub.Mobile;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The mobile login's QR codes through the example host (request host 127.0.0.1), and the mobile menus.</summary>
    public class QRCodeServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// `Session` and data centre id.
        /// </summary>
        private readonly Session mobile = new Session();

        /// <summary>The tests of this class run one by one: each leaves no mobile data centre for 127.0.0.1.</summary>
        public void Dispose()
        {
            // The update is keyed by this session's `DBId` and undoes the `FMOBILEENABLED=1` that
            // `RegisterMobile` set. Without it, the 89101 test could find a mobile data centre
            // left behind by another test.
            Session.Management("UPDATE T_BAS_DATACENTER SET FMOBILEENABLED=0 WHERE FID='" + mobile.Context.DBId + "'");
        }

        /// <summary>
        /// The call fails the test unless the reply is HTTP 200. Error answers still come back as
        /// 200 with an `errorCode` or `success` field, which the tests read from the parsed object.
        /// </summary>
        private static JObject Call(string method, string body)
        {
            string text;
            Assert.Equal(HttpStatusCode.OK, Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.QRCode.QRCodeService." + method, body, out text));
            return JObject.Parse(text);
        }

        private void RegisterMobile(string cloudHost = null)
        {
            mobile.Register("FMOBILEENABLED, FHOST", "1, '127.0.0.1'");
            if (cloudHost != null) mobile.Sql("INSERT INTO T_BAS_SYSPARAMETER (FID, FORGID, FACCTBOOKID, FPARAMETEROBJID, FACCTPOLICYID, FDATAVALUE) "
                + "VALUES ('P1', 0, 0, 'BOS_XunTongConfig', 0, '{\"FCloudServiceHost\":\"" + cloudHost + "\"}')");
        }

        [Fact]
        public void A_code_is_issued_then_its_scan_called_back_and_its_ticket_polled()
        {
            RegisterMobile("http://site.example/app");

            JObject code = Call("GetQRCode", "");
            string token = (string)code["data"]["token"];
            // The ticket is polled before any callback, so there is no ticket yet and `success`
            // must be false.
            JObject early = Call("GetQRCodeTicket", "{\"token\":\"" + token + "\"}");
            // The callback takes a form-encoded body (`token=...&ticket=...`), unlike the JSON
            // body of `GetQRCodeTicket`.
            JObject callback = Call("GetQRCodeTicketcallback", "token=" + token + "&ticket=T1");
            JObject ticket = Call("GetQRCodeTicket", "{\"token\":\"" + token + "\"}");

            Assert.True((bool)code["success"]);
            Assert.Equal(mobile.Context.DBId, (string)code["dbid"]);
            // `expiretime` is in milliseconds, so the code must live between 240000 and 360000 ms.
            Assert.InRange((long)code["data"]["expiretime"], 4 * 60 * 1000, 6 * 60 * 1000);
            // The QR content embeds the callback address, URL-escaped. It is the cloud host, then
            // the service method path, then the `.common.kdsvc` suffix.
            Assert.Contains(Uri.EscapeDataString("http://site.example/app/Kingdee.BOS.ServiceFacade.ServicesStub.QRCode.QRCodeService.GetQRCodeTicketcallback.common.kdsvc"),
                (string)code["data"]["content"]);
            Assert.False((bool)early["success"]);
            Assert.True((bool)callback["success"]);
            Assert.Equal("T1", (string)ticket["data"]["ticket"]);
        }

        [Fact]
        public void Without_a_mobile_data_centre_for_the_host_each_call_answers_89101()
        {
            // Even the callback with a made-up token answers 89101, so the data-centre check comes
            // before any token handling.
            Assert.Equal("89101", (string)Call("GetQRCode", "")["errorCode"]);
            Assert.Equal("89101", (string)Call("GetQRCodeTicket", "{\"token\":\"x\"}")["errorCode"]);
            Assert.Equal("89101", (string)Call("GetQRCodeTicketcallback", "token=x&ticket=T1")["errorCode"]);
        }

        [Fact]
        public void Without_the_cloud_host_no_code_is_issued_and_an_unknown_token_is_refused()
        {
            RegisterMobile();

            // The token was never issued. The callback fails and its `error` text names the token.
            JObject callback = Call("GetQRCodeTicketcallback", "token=never-issued&ticket=T1");

            Assert.Equal("89102", (string)Call("GetQRCode", "")["errorCode"]);
            Assert.False((bool)callback["success"]);
            Assert.Contains("never-issued", (string)callback["error"]);
            // A poll with no token at all answers 89110.
            Assert.Equal("89110", (string)Call("GetQRCodeTicket", "{}")["errorCode"]);
        }

        [Fact]
        public void The_mobile_menu_of_an_account_links_to_the_site()
        {
            // `CreateMenu` builds each published URL from this `ServerUrl` and the menu's relative
            // URL. A '/' is inserted between them, because the base has no trailing slash.
            mobile.Context.ServerUrl = "http://site.example/app";
            mobile.Sql("INSERT INTO T_BAS_MOBILEMENU VALUES (1, 'Tasks', 'mobile/tasks.html'), (2, 'Bills', 'mobile/bills.html')");
            var service = new KDWeiboMenuService(mobile.KDContext);

            Assert.Equal(0, service.CreateMenu("A1").errcode);
            Assert.Equal("http://site.example/app/mobile/tasks.html,http://site.example/app/mobile/bills.html",
                mobile.Scalar("SELECT GROUP_CONCAT(FURL) FROM T_BAS_PUBLISHEDMENU WHERE FOWNER='A1'"));
            // The base here ends in '/', yet the results show no doubled slash. Publishing again
            // for owner A1 replaces the earlier rows: the concatenation shows two URLs, not four.
            Assert.Equal(0, service.CreateMenuWithServerUrl("A1", "http://m.example/").errcode);
            Assert.Equal("http://m.example/mobile/tasks.html,http://m.example/mobile/bills.html",
                mobile.Scalar("SELECT GROUP_CONCAT(FURL) FROM T_BAS_PUBLISHEDMENU WHERE FOWNER='A1'"));
        }

        [Fact]
        public void Official_accounts_are_listed_and_their_menus_created_and_deleted()
        {
            mobile.Sql("INSERT INTO T_BAS_WXOFFICIALACCOUNT VALUES ('W1', 'Sales', 'http://sales.example'), ('W2', 'Staff', 'http://staff.example')",
                "INSERT INTO T_BAS_MOBILEMENU VALUES (1, 'Tasks', 'tasks.html')");
            var service = new UserWeiXinService(mobile.KDContext);
            WeiXinOfficialAccount staff = service.GetWXOfficialAccountSingle("W2");

            Assert.Equal(new[] { "Sales", "Staff" }, service.GetWXOfficialAccounts().Select(a => a.Name));
            // Agent id 7 is stored with the published row, and the query at the next step selects
            // on it.
            Assert.Equal(0, service.CreateMenu(staff, 7).errcode);
            Assert.Equal("http://staff.example/tasks.html", mobile.Scalar("SELECT FURL FROM T_BAS_PUBLISHEDMENU WHERE FOWNER='W2' AND FAGENTID=7"));
            Assert.Equal(0, service.DeleteAllMenus(staff, 7).errcode);
            // `DeleteAllMenus` leaves no published row at all, so the scalar query yields null.
            Assert.Null(mobile.Scalar("SELECT FURL FROM T_BAS_PUBLISHEDMENU"));
        }
    }
}
