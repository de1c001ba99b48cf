/*
 * Covers the user service's login and session methods, both over HTTP through the example host and
 * directly in-process. The constructor registers a fresh data centre with user ann (id 7, password
 * secret). Login posts any login method with JSON arguments, optionally in a caller's session, and
 * deserializes the LoginResult. Right credentials over HTTP end in the licence message rather than
 * in success, so that message marks a login that got past the password check. The in-process token
 * tests show the success path. Other tests cover captcha state in the session, mobile routing,
 * logout, device statistics, passports and the cloud expiry check.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.ServiceFacade.ServicesStub.User;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class UserServiceTests
    {
        /// <summary>
        /// The message expected when the password check passes and the licence check then refuses
        /// the login.
        /// </summary>
        private const string Licence = "No feature licence: the stand-in's licence check refuses every login.";
        private readonly Session dataCentre = new Session();

        public UserServiceTests()
        {
            dataCentre.Register();
            dataCentre.AddUser(7, "ann", "secret");
        }

        /// <summary>
        /// The method name is relative to the ServicesStub namespace. A non-OK status fails before
        /// the body is deserialized.
        /// </summary>
        internal static LoginResult Login(string method, object[] args, string sessionId = null)
        {
            string text;
            HttpStatusCode status = Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub." + method, JsonConvert.SerializeObject(args), out text, sessionId);
            Assert.True(status == HttpStatusCode.OK, text);
            return JsonConvert.DeserializeObject<LoginResult>(text);
        }

        private LoginResult ValidateUser(string password, string acctId = null)
        {
            // Arguments: an empty first value, the account id (this data centre unless another is
            // given), the user name and the password.
            return Login("User.UserService.ValidateUser", new object[] { "", acctId ?? dataCentre.Context.DBId, "ann", password });
        }

        [Fact]
        public void A_right_password_is_refused_by_the_licence_check_and_a_wrong_one_is_WrongPassword()
        {
            LoginResult right = ValidateUser("secret");
            LoginResult wrong = ValidateUser("guess");
            LoginResult unknown = ValidateUser("secret", "unlisted");

            // Right credentials give Failure with the organisation-feature code. A data centre
            // that was never listed is named in the failure message.
            Assert.Equal(LoginResultType.Failure, right.LoginResultType);
            Assert.Equal("CheckOrganizationFeatureFailure", right.MessageCode);
            Assert.Equal(Licence, right.Message);
            Assert.Equal(LoginResultType.WrongPassword, wrong.LoginResultType);
            Assert.Equal(LoginResultType.Failure, unknown.LoginResultType);
            Assert.Equal("The data centre unlisted does not exist.", unknown.Message);
        }

        [Fact]
        public void A_login_without_a_data_centre_fails_with_the_codes_message()
        {
            string text;
            // An empty account id is answered with status 500, and the body is the bare message
            // text.
            Assert.Equal(HttpStatusCode.InternalServerError, Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.User.UserService.ValidateUser", "[\"\", \"\", \"ann\", \"secret\"]", out text));
            Assert.Equal("没有指定数据中心。", text);
        }

        [Fact]
        public void The_captcha_is_checked_against_the_session()
        {
            var caller = new Session();
            // The expected code is kept in the caller's service session, and the login is sent
            // with that session's cookie so the service reads it.
            caller.Service["VerificationCode"] = "AB12";
            Func<string, LoginResult> login = code => Login("User.UserService.ValidateLoginInfo", new object[] { "", new LoginInfo
            {
                AcctID = dataCentre.Context.DBId, Username = "ann", Password = "secret", Lcid = 2052, ValidationCode = code
            } }, caller.Service.SessionId);

            Assert.Equal("请输入验证码。", login("").Message);
            // After an empty code is refused, the session's IsChangeVerificationCode flag reads
            // "0".
            Assert.Equal("0", caller.Service["IsChangeVerificationCode"]);
            Assert.Equal("验证码输入错误。", login("XX99").Message);
            // The comparison ignores case, so "ab12" matches "AB12". A match clears the stored
            // code, so sending AB12 again is reported as expired.
            Assert.Equal(Licence, login("ab12").Message);
            Assert.Null(caller.Service["VerificationCode"]);
            Assert.Equal("验证码过期，请刷新验证码！", login("AB12").Message);
        }

        [Fact]
        public void Mobile_logins_go_to_the_sites_web_data_centre()
        {
            // Before any web data centre is listed, a mobile login fails with the message about
            // the 3G data centre.
            Assert.Equal("请检查是否启用3G数据中心", Login("User.UserService.ValidateUserForMobile", new object[] { "", "any", "ann", "secret" }).Message);

            var web = new Session();
            web.Register("FCATEGORY, FHOST", "'Web', '127.0.0.1'");
            web.AddUser(3, "bob", "pw");
            // This user parameter is returned as the result's FormId.
            web.Sql("INSERT INTO T_BAS_USERPARAMETER (FUSERID, FKEY, FVALUE) VALUES (3, 'MobileCoreConsole', 'MOB_HOME')");

            LoginResult mobile = Login("User.UserService.ValidateUserForMobileAndBOS", new object[] { "", "any", "bob", "pw" });

            Assert.Equal(Licence, mobile.Message);
            Assert.Equal("MOB_HOME", mobile.FormId);
            Assert.Equal(web.Context.DBId, mobile.Context.DBId);
        }

        [Fact]
        public void The_management_centre_login_keeps_its_language_and_the_organisation_login_is_refused_too()
        {
            var management = new Session("999");
            // Any earlier mc-admin row is removed before the user is added as an Admin.
            management.Sql("DELETE FROM T_SEC_USER WHERE FNAME='mc-admin'");
            management.AddUser(99, "mc-admin", "pw", "Admin");

            // The requested lcid 1033 comes back in the result even though the login is refused.
            LoginResult result = Login("User.UserService.LoginMgtCenter", new object[] { "mc-admin", "pw", 1033 });
            LoginResult withOrg = Login("User.UserService.ValidateLoginInfoForMl", new object[] { "", new LoginInfo
            {
                AcctID = dataCentre.Context.DBId, Username = "ann", Password = "secret", Lcid = 2052
            }, "100" });

            Assert.Equal(Licence, result.Message);
            Assert.Equal(1033, result.Lcid);
            Assert.Equal(Licence, withOrg.Message);
        }

        [Fact]
        public void A_login_by_user_token_switches_the_live_session_and_is_refused_like_any_login()
        {
            // A second session on the same data centre, logged in as ann, supplies a live user
            // token.
            var live = new Session(dataCentre.Context.DBId).LogIn(7, "ann");
            Func<LoginInfo, LoginResult> login = info => Login("User.UserService.ValidateLoginInfo", new object[] { "", info });

            LoginResult byToken = login(new LoginInfo { LoginMethod = LoginMethod.UserToken, UserToken = live.Context.UserToken });
            // A signature login without a token fails with the NullUserToken code.
            LoginResult noToken = login(new LoginInfo { LoginMethod = LoginMethod.SignatureMethod1 });
            LoginResult renewed = Login("User.UserService.ValidateUserByToken", new object[] { live.Context.UserToken, true });

            Assert.Equal(Licence, byToken.Message);
            Assert.Equal("NullUserToken", noToken.MessageCode);
            Assert.Equal(Licence, renewed.Message);
        }

        [Fact]
        public void A_session_is_reused_or_built_by_user_token()
        {
            var live = new Session().LogIn();
            var caller = new Session();
            // With no app context, the caller's session can show whether a call fills it.
            caller.Service.AppContext = null;
            var service = new UserService(caller.KDContext);

            LoginResult reused = service.ValidateUserByToken(live.Context.UserToken, false);
            Assert.Equal(LoginResultType.Success, reused.LoginResultType);
            // A reused session hands back the live context object itself, together with the
            // caller's session id.
            Assert.Same(live.Context, reused.Context);
            Assert.Equal(caller.Service.SessionId, reused.KDSVCSessionId);
            Assert.Equal("会话标识[nobody]无效", service.ValidateUserByToken("nobody", false).Message);

            // An unknown token gives null and false, and leaves the caller's context empty.
            Assert.Null(service.ValidateUser1("nobody"));
            Assert.False(service.BuildSession("nobody"));
            Assert.Null(caller.Service.AppContext);
            // Building with a client info puts the live context into the caller's session and sets
            // its client type, MOBILE becoming Mobile.
            Assert.True(service.BuildSessionWithClient(live.Context.UserToken, new ClientInfo { ClientType = Kingdee.BOS.ClientType.MOBILE }));
            Assert.Same(live.Context, caller.Service.AppContext);
            Assert.Equal(Kingdee.BOS.ClientType.Mobile, live.Context.ClientType);
            Assert.Same(live.Context, service.ValidateUser1(live.Context.UserToken));
        }

        [Fact]
        public void Logging_out_and_the_user_type()
        {
            var session = new Session().LogIn(5, "root");
            // The user row is added after LogIn, and AbtainUserType then reads its Admin type as
            // "[1]".
            session.AddUser(5, "root", "pw", "Admin");
            string token = session.Context.UserToken, text;

            Assert.Equal("[1]", session.Call("User.UserService.AbtainUserType").ToString(Formatting.None));
            Assert.True((bool)session.Call("User.UserService.Logout"));
            // Logout writes an operation log row whose description is the user name.
            Assert.Equal("root", session.Scalar("SELECT FDESCRIPTION FROM T_BAS_OPERATELOG WHERE FOPERATENAME='Logout'"));
            // After logout the same session fails: AbtainUserType returns 500, the token login
            // fails, BuildSession gives false, and a second Logout gives false.
            Assert.Equal(HttpStatusCode.InternalServerError, Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.User.UserService.AbtainUserType", "", out text, session.Service.SessionId));
            Assert.Equal(LoginResultType.Failure, Login("User.UserService.ValidateUserByToken", new object[] { token, false }, session.Service.SessionId).LoginResultType);
            Assert.False((bool)session.Call("User.UserService.BuildSession", token));
            Assert.False((bool)session.Call("User.UserService.Logout"));
        }

        [Fact]
        public void The_mobile_statistic_goes_to_the_statistics_servers_stand_in()
        {
            // A unique user name lets the statistics row be found.
            string user = "stat-" + Guid.NewGuid().ToString("N");
            string text;
            // Device details travel in the headers: User-Agent carries JSON with the OS, model and
            // brand, and DeviceType and Cust3gNo are sent beside it.
            Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.User.UserService.GetAppStat", "[{\"UserName\":\"" + user + "\"}]", out text, null,
                "User-Agent", "{\"OS\":\"Android 5.0\",\"Model\":\"M1\",\"Brand\":\"B1\"}", "DeviceType", "Android", "Cust3gNo", "13900000000");

            var management = new Session("999");
            object data = null;
            // Polls up to 50 times, 100 ms apart, because the row can appear after the response.
            // The sleep runs after each miss.
            for (int i = 0; i < 50 && data == null; i++, Thread.Sleep(100))
            {
                data = management.Scalar("SELECT FDATA FROM T_BAS_MOBILESTAT WHERE FUSERNAME='" + user + "'");
            }
            JObject stat = JObject.Parse((string)data);

            // "Android 5.0" yields the version "5.0", and the Cust3gNo header comes back as MID.
            Assert.Equal("5.0", (string)stat["PhoneVersion"]);
            Assert.Equal("M1", (string)stat["PhoneModel"]);
            Assert.Equal("B1", (string)stat["PhoneBrand"]);
            Assert.Equal("13900000000", (string)stat["MID"]);
        }

        [Fact]
        public void Whether_a_cloud_passport_user_exists_in_the_given_data_centres()
        {
            // This data centre is listed but has no user ann.
            var other = new Session();
            other.Register();
            var service = new UserService(new Session().KDContext);

            // The data centre where the user exists is returned, skipping an unlisted one and one
            // without the user. An empty string means none was found.
            Assert.Equal(dataCentre.Context.DBId, service.GetUserExistsAcct("ann", new[] { "unlisted", other.Context.DBId, dataCentre.Context.DBId }, ""));
            Assert.Equal("", service.GetUserExistsAcct("zed", new[] { dataCentre.Context.DBId }, ""));
            Assert.True(service.CheckCPUserExists(dataCentre.Context.DBId, "", "ann"));
            Assert.False(service.CheckCPUserExists("unlisted", "", "ann"));
        }

        [Fact]
        public void User_passports_are_saved_and_the_ides_deleted()
        {
            var service = new UserService(dataCentre.KDContext);

            // Saving adds one App row, and each IDE save adds an IDE row. Deleting by PassId and
            // token removes only the IDE row with that token.
            service.SaveUserPassport(dataCentre.Context, new UserPassportInfo { PassId = "P1", UserName = "ann", AccessToken = "t1" });
            service.SaveUserPassportIDE(dataCentre.Context, new UserPassportInfo { PassId = "P1", UserName = "ann", AccessToken = "t2" });
            service.SaveUserPassportIDE(dataCentre.Context, new UserPassportInfo { PassId = "P1", UserName = "ann", AccessToken = "t3" });
            service.DeleteUserPassportIDE(dataCentre.Context, "P1", "t2");
            // The inner query orders by kind, so App comes before IDE in the joined text.
            Assert.Equal("App:t1,IDE:t3", dataCentre.Scalar("SELECT GROUP_CONCAT(FKIND || ':' || FACCESSTOKEN) FROM (SELECT * FROM T_SEC_USERPASSPORT ORDER BY FKIND)"));

            service.DeleteUserPassportIDE(dataCentre.Context, "P1", "t3");
            Assert.Equal("App:t1", dataCentre.Scalar("SELECT GROUP_CONCAT(FKIND || ':' || FACCESSTOKEN) FROM T_SEC_USERPASSPORT"));
        }

        [Fact]
        public void The_cloud_expiry_check_refuses_a_successful_login_only()
        {
            var service = new UserService(dataCentre.KDContext);
            var success = new LoginResult { LoginResultType = LoginResultType.Success };
            var wrong = new LoginResult { LoginResultType = LoginResultType.WrongPassword, Message = "wrong" };

            // A successful result turns into Failure with the MCloudExpired code, while a result
            // that was not a success is left untouched.
            service.MCloudValidate(dataCentre.Context, success);
            service.MCloudValidate(dataCentre.Context, wrong);

            Assert.Equal(LoginResultType.Failure, success.LoginResultType);
            Assert.Equal("MCloudExpired", success.MessageCode);
            Assert.Equal("wrong", wrong.Message);
        }
    }
}
