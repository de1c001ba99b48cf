/*
 * Tests the auto-login actions for the demo, CP and SRM consoles. Each test posts through
 * UserServiceTests.Login and reads the LoginResult. Each test registers a data centre for a fresh
 * session and adds a user to it. A correct login is checked to reach the licence refusal with the
 * expected redirect form. A bad token, age, centre or password is checked to get its own message.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Kingdee.BOS.Authentication;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class Html5ActionServiceTests
    {
        /// <summary>
        /// The message each correct login in these tests ends on, since the licence check refuses
        /// the login; the redirect form is still set.
        /// </summary>
        private const string Licence = "No feature licence: the stand-in's licence check refuses every login.";
        private const string Service = "DynamicForm.";

        /// <summary>
        /// Uppercase hex MD5 of the UTF-8 text with the dashes removed, the form the token check
        /// compares.
        /// </summary>
        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        /// <summary>
        /// Wraps the single JSON parameter in an argument array and posts to the named service's
        /// AutoLogin.
        /// </summary>
        private static LoginResult AutoLogin(string service, JObject param)
        {
            return UserServiceTests.Login(Service + service + ".AutoLogin", new object[] { param });
        }

        [Fact]
        public void The_demo_token_login_checks_the_token_and_its_age()
        {
            var demo = new Session();
            demo.Register();
            demo.AddUser(1, "Guest", "888888");
            // The data centre name is its id with a prefix, and the token hashes this name.
            string dbName = "DC " + demo.Context.DBId;
            Func<long, string, JObject> param = (t, token) => new JObject { ["domain"] = "o1", ["dbname"] = dbName, ["demoUser"] = "Guest", ["t"] = t, ["token"] = token };
            long now = DateTime.Now.Ticks;
            // The token is the MD5 of an inner MD5 (of domain, db name, user and ticks) joined
            // with the salt.
            string valid = Md5(Md5("o1" + dbName + "Guest" + now) + "YOUR_CDP_DEMO_TOKEN_SALT");

            LoginResult login = AutoLogin("CDPDemoActionService", param(now, valid));

            Assert.Equal(Licence, login.Message);
            Assert.Equal("CDP_HtmlConsoleMain", login.RedirectFormParam.FormId);
            // Ticks from two days ago make the login too old; an empty token has its own message.
            Assert.StartsWith("登陆时间", AutoLogin("CDPDemoActionService", param(DateTime.Now.AddDays(-2).Ticks, valid)).Message);
            Assert.Equal("身份标识不可用！", AutoLogin("CDPDemoActionService", param(now, "")).Message);
            // Lowercasing the hash and appending a digit makes it no longer match.
            Assert.Equal("加密校验失败！", AutoLogin("CDPDemoActionService", param(now, valid.ToLower() + "0")).Message);
            // Validating against an account id with no data centre gives the no-centre message.
            Assert.Equal("没有对应数据中心", UserServiceTests.Login(Service + "CDPDemoActionService.ValidateLoginInfo",
                new object[] { new LoginInfo { AcctID = "no such centre", Username = "Guest" } }).Message);
        }

        [Fact]
        public void The_cp_login_goes_to_the_cp_enabled_data_centre()
        {
            var cp = new Session();
            // Only this centre is CP-enabled, so the account service answers its id, JSON-quoted.
            cp.Register("FCPENABLED", "1");
            cp.AddUser(1, "Guest", "888888");

            string text;
            Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.Account.AccountService.GetCPEnabledAcctId", "", out text);
            // The user name and ClientType 5 are sent, with no password.
            LoginResult login = AutoLogin("CPActionService", new JObject { ["user"] = "Guest", ["ClientInfo"] = new JObject { ["ClientType"] = 5 } });

            Assert.Equal("\"" + cp.Context.DBId + "\"", text);
            Assert.Equal(Licence, login.Message);
            Assert.Equal("CP_MainControl", login.RedirectFormParam.FormId);
        }

        [Fact]
        public void The_srm_login_goes_to_the_srm_enabled_data_centre()
        {
            var srm = new Session();
            // SRM-enabled and on this host, so the SRM login finds this centre.
            srm.Register("FSRMENABLED, FHOST", "1, '127.0.0.1'");
            srm.AddUser(1, "ann", "pw");

            LoginResult right = AutoLogin("SRMActionService", new JObject { ["user"] = "ann", ["pwd"] = "pw" });
            // A wrong password shows in the result type, not only in the message.
            LoginResult wrong = UserServiceTests.Login(Service + "SRMActionService.ValidateLoginInfo", new object[] { new LoginInfo { Username = "ann", Password = "no" } });

            Assert.Equal(Licence, right.Message);
            Assert.Equal("SRM_MainControl", right.RedirectFormParam.FormId);
            Assert.Equal(LoginResultType.WrongPassword, wrong.LoginResultType);
        }
    }
}
