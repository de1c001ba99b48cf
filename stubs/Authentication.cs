// Stand-in for the host platform: the login (Kingdee.BOS.Authentication) and its helpers. A login checks
// the name and password against T_SEC_USER of the chosen data centre's database. The cloud-expiry and
// feature-licence checks that follow a login always refuse.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Performance.Common;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Web.Core;

namespace Kingdee.BOS.Authentication
{
    /// <summary>The outcome of a login; the names of one outcome share its value.</summary>
    public enum LoginResultType
    {
        Success,
        Failure,
        Failed = Failure,
        WrongPassword,
        ChangePassword,
        PasswordExpiration,
        NameOrPasswordError_Account,
        NameOrPasswordError_NoMultiAccount,
        Original,
        OtherClientLoginOut
    }

    public enum AuthenticationType
    {
        Normal,
        Trusted,
        ArgsOnly,
        NamePassword,
        Certificate,
        KingdeeHubAuth,
        OpenToken,
        OpenTokenVerify,
        Otherway,
        PasspostLogin,
        YZJTeam
    }

    public enum LoginType
    {
        Normal,
        Admin,
        Act,
        Disp,
        CDP,
        CP,
        Client_Html,
        DisplayUserID
    }

    /// <summary>How the caller proves who it is: a name and password, or the user token of a live session.</summary>
    public enum LoginMethod
    {
        Password,
        UserNamePassword = Password,
        UserToken,
        SignatureMethod1 = UserToken
    }

    [Serializable]
    public class ClientInfo
    {
        public ClientType ClientType { get; set; }

        /// <summary>The page the client was started from.</summary>
        public string EntryPageUrl { get; set; }
    }

    [Serializable]
    public class LoginInfo
    {
        public string AcctID { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool PasswordIsEncrypted { get; set; }

        public string ValidationCode { get; set; }

        public string UserToken { get; set; }

        public string EntryRole { get; set; }

        public int Lcid { get; set; }

        public AuthenticationType AuthenticateType { get; set; }

        public LoginType LoginType { get; set; }

        public LoginMethod LoginMethod { get; set; }

        public ClientInfo ClientInfo { get; set; }

        public string IpAddress { get; set; }

        public string ComputerName { get; set; }

        public string RequstIP { get; set; }

        /// <summary>The mobile cloud's token (JSON); the stand-in's login checks the name and password.</summary>
        public string OpenToken { get; set; }
    }

    [Serializable]
    public class RedirectFormParam
    {
        public string FormId { get; set; }

        public string FormType { get; set; }

        public string PageId { get; set; }
    }

    [Serializable]
    public class LoginResult
    {
        public LoginResultType LoginResultType { get; set; }

        public string Message { get; set; }

        public string MessageCode { get; set; }

        public Context Context { get; set; }

        public string KDSVCSessionId { get; set; }

        public int Lcid { get; set; }

        public string FormId { get; set; }

        public string ErrorStackTrace { get; set; }

        public RedirectFormParam RedirectFormParam { get; set; }
    }

    /// <summary>A user's passport: an access token that another application (the cloud app or the IDE) logs in with.</summary>
    public class UserPassportInfo
    {
        public string PassId { get; set; }

        public string UserName { get; set; }

        public string AccessToken { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class AcctServiceHelper
    {
        public static LoginResult NotExistsEnabledDataCenter()
        {
            return new LoginResult { LoginResultType = LoginResultType.Failure, Message = "No data centre is enabled." };
        }

        public static LoginResult NotExistsSRMEnabledDataCenter()
        {
            return new LoginResult { LoginResultType = LoginResultType.Failure, Message = "No data centre is enabled for SRM." };
        }
    }

    public static class LoginServiceHelper
    {
        /// <summary>
        /// Checks the name and the (ciphered) password against the data centre's users. A certificate (CAS) login
        /// carries a ticket of the CAS server instead of the password. An Admin login of a user who holds a live
        /// session on that data centre (a switch of session) needs neither.
        /// </summary>
        public static LoginResult Login(PerformanceContext performanceContext, string serverUrl, LoginInfo loginInfo)
        {
            Context dataCenter = loginInfo.AcctID == KDConfiguration.GetValue("ManagementDBId")
                ? DataCenterService.GetManagementDataCenterContext(serverUrl) : DataCenterService.GetDataCenterContextByID(loginInfo.AcctID);
            if (dataCenter == null)
            {
                return new LoginResult { LoginResultType = LoginResultType.Failure, Message = string.Format("The data centre {0} does not exist.", loginInfo.AcctID) };
            }
            DataRow user = HostDb.Query(dataCenter, "SELECT FUSERID, FNAME, FPASSWORD FROM T_SEC_USER WHERE FNAME=@name",
                new[] { new SqlParam("@name", KDDbType.String, loginInfo.Username) }).Rows.Cast<DataRow>().FirstOrDefault();
            bool switching = loginInfo.LoginType == LoginType.Admin && CommonSession.HoldsUser(dataCenter.DBId, loginInfo.Username);
            bool proven = loginInfo.AuthenticateType == AuthenticationType.Certificate
                ? Authentication.CasAuth.KDCasUtils.CheckTicket(loginInfo.Username, loginInfo.Password) : Convert.ToString(user == null ? null : user["FPASSWORD"]) == loginInfo.Password;
            if (user == null || !(switching || proven))
            {
                return new LoginResult { LoginResultType = LoginResultType.WrongPassword, Message = "The user name or the password is wrong." };
            }
            return new LoginResult
            {
                LoginResultType = LoginResultType.Success,
                Context = new Context
                {
                    DBId = dataCenter.DBId,
                    DatabaseType = dataCenter.DatabaseType,
                    ServerUrl = serverUrl,
                    UserId = Convert.ToInt64(user["FUSERID"]),
                    UserName = Convert.ToString(user["FNAME"]),
                    UserLocale = loginInfo.Lcid > 0 ? new System.Globalization.CultureInfo(loginInfo.Lcid) : System.Globalization.CultureInfo.CurrentCulture
                }
            };
        }

        /// <summary>Whether the data centre has a user of that name.</summary>
        public static bool CheckCPUserExists(Context ctx, string serverUrl, string cpUserName)
        {
            return HostDb.Query(ctx, "SELECT FUSERID FROM T_SEC_USER WHERE FNAME=@name", new[] { new SqlParam("@name", KDDbType.String, cpUserName) }).Rows.Count > 0;
        }

        /// <summary>Notes the logout in the operation log and ends the login of the user's token.</summary>
        public static void Logout(Context ctx)
        {
            LogServiceHelper.WriteLog(ctx, new Core.Log.LogObject { OperateName = "Logout", Description = ctx.UserName, SubSystemId = "BOS" });
            ServiceFacade.KDServiceFx.SessionManager.LogOut(ctx.UserToken);
        }
    }

    /// <summary>Passports, kept in T_SEC_USERPASSPORT by kind (the cloud app's, or the IDE's).</summary>
    public static class UserServiceHelper
    {
        public static void SaveUserPassport(Context ctx, UserPassportInfo passportInfo)
        {
            Save(ctx, passportInfo, "App");
        }

        public static void SaveUserPassportIDE(Context ctx, UserPassportInfo passportInfo)
        {
            Save(ctx, passportInfo, "IDE");
        }

        public static void DeleteUserPassportIDE(Context ctx, string passId, string accessToken)
        {
            HostDb.Execute(ctx, "DELETE FROM T_SEC_USERPASSPORT WHERE FPASSID=@id AND FACCESSTOKEN=@token AND FKIND='IDE'",
                new[] { new SqlParam("@id", KDDbType.String, passId), new SqlParam("@token", KDDbType.String, accessToken) });
        }

        private static void Save(Context ctx, UserPassportInfo passport, string kind)
        {
            var values = new[]
            {
                new SqlParam("@id", KDDbType.String, passport.PassId), new SqlParam("@user", KDDbType.String, passport.UserName),
                new SqlParam("@token", KDDbType.String, passport.AccessToken), new SqlParam("@kind", KDDbType.String, kind)
            };
            HostDb.Execute(ctx, "DELETE FROM T_SEC_USERPASSPORT WHERE FPASSID=@id AND FKIND=@kind", values);
            HostDb.Execute(ctx, "INSERT INTO T_SEC_USERPASSPORT (FPASSID, FUSERNAME, FACCESSTOKEN, FKIND) VALUES (@id, @user, @token, @kind)", values);
        }
    }
}

namespace Kingdee.BOS.VerificationHelper
{
    /// <summary>The cloud-service expiry check. The stand-in has no subscription to check: it always refuses.</summary>
    public static class MCloudExpireVerifier
    {
        public static void Verify(Context ctx, DateTime today, bool isAdmin, LoginResult loginResult)
        {
            loginResult.LoginResultType = LoginResultType.Failure;
            loginResult.MessageCode = "MCloudExpired";
            loginResult.Message = "The cloud service has expired: the stand-in's expiry check refuses every login.";
        }
    }

    /// <summary>The feature licence check. The stand-in has no licence to check: it always refuses.</summary>
    public static class OrganizationFeatureVerifier
    {
        public static ResultInfo CheckOrganizationFeature(Context ctx)
        {
            return new ResultInfo("No feature licence: the stand-in's licence check refuses every login.", false);
        }
    }
}

namespace Kingdee.BOS.BusinessEntity
{
    public class ResultInfo
    {
        public ResultInfo(string message, bool successful)
        {
            Message = message;
            Successful = successful;
        }

        public string Message { get; set; }

        public bool Successful { get; set; }
    }
}

namespace Kingdee.BOS.Web.Utils
{
    public static class LoginInfoUtils
    {
        /// <summary>An HTML client sends its plain password HTML-encoded; this decodes it.</summary>
        public static void CheckTransHTMLPassword(LoginInfo loginInfo)
        {
            if (!loginInfo.PasswordIsEncrypted && loginInfo.Password != null)
            {
                loginInfo.Password = HttpUtility.HtmlDecode(loginInfo.Password);
            }
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.LoginPlugIn
{
    public class LoginResultArgs
    {
        public LoginResultArgs(Context ctx, LoginResult loginResult, LoginInfo loginInfo)
        {
            Context = ctx;
            LoginResult = loginResult;
            LoginInfo = loginInfo;
            Message = loginResult.Message;
        }

        public Context Context { get; private set; }

        public LoginResult LoginResult { get; private set; }

        public LoginInfo LoginInfo { get; private set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// The site's external login plug-ins: the classes that the setting LoginExternalPlugIns names ("type, assembly",
    /// separated by ';'). Each is told of a login's outcome through its method of the event's name, when it has one.
    /// </summary>
    public class LoginExternalPlugInProxy
    {
        private readonly List<object> plugIns = new List<object>();

        public void RegisterPlugIn(string plugInTypes)
        {
            foreach (string name in (plugInTypes ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                plugIns.Add(Activator.CreateInstance(Type.GetType(name.Trim(), true)));
            }
        }

        public void FireAfterLoginValidateFailure(LoginResultArgs e)
        {
            Fire("AfterLoginValidateFailure", e);
        }

        public void FireAfterLoginValidateSuccess(LoginResultArgs e)
        {
            Fire("AfterLoginValidateSuccess", e);
        }

        private void Fire(string name, LoginResultArgs e)
        {
            foreach (object plugIn in plugIns)
            {
                var method = plugIn.GetType().GetMethod(name, new[] { typeof(LoginResultArgs) });
                if (method != null) method.Invoke(plugIn, new object[] { e });
            }
        }
    }
}
