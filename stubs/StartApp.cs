// Stand-in for the host platform: the app-start protocol (the packet a starting client sends, the plug-in
// login request and the start result) and the CAS single sign-on client. The CAS server is remote: its
// stand-in holds the tickets it issued in T_BAS_CASTICKET of the management centre, and sends no traffic.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;

namespace Kingdee.BOS.Authentication
{
    /// <summary>The outcome of an app start; the names of one outcome share its value.</summary>
    public enum StartAppResultType
    {
        NoLogin,
        Successful,
        Success = Successful,
        success = Successful,
        Error,
        fail = Error
    }

    public enum StartAppResultExitType
    {
        None,
        exit,
        LogoutCasServer,
        LogoutLoginOut
    }

    public enum StartAppResultCallBackType
    {
        Default,
        NoCallBack,
        Certificate
    }

    public class StartAppResult
    {
        public StartAppResultType ResultType { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string UserToken { get; set; }

        public string SessionId { get; set; }

        /// <summary>The home page's arguments, base-64 JSON.</summary>
        public string CustomArgs { get; set; }

        public StartAppResultExitType ExitType { get; set; }

        public StartAppResultCallBackType FailureCallBackType { get; set; }

        public string RedirectUrl { get; set; }
    }

    /// <summary>The packet a starting client sends as its custom arguments, and what the strategies make of it.</summary>
    public class StartAppParameterProtocol
    {
        public string DataString { get; protected set; }

        public bool IsError { get; protected set; }

        public string ErrorMessage { get; protected set; }

        public ClientInfo ClientInfo { get; set; }

        public string origintype { get; set; }

        public string dbid { get; set; }

        public string dbname { get; set; }

        public string username { get; set; }

        public string password { get; set; }

        public string usertoken { get; set; }

        public int lcid { get; set; }

        public string entryrole { get; set; }

        public string appid { get; set; }

        public string opentoken { get; set; }

        public string timestamp { get; set; }

        public string signeddata { get; set; }
    }

    /// <summary>Version 2 of the packet: URL-encoded name=value pairs joined by '&amp;', named as the fields are.</summary>
    public class StartAppParameterProtocolV2 : StartAppParameterProtocol
    {
        public StartAppParameterProtocolV2(string customArgs)
        {
            DataString = customArgs;
            if (string.IsNullOrWhiteSpace(customArgs)) return;
            NameValueCollection values = HttpUtility.ParseQueryString(customArgs);
            if (values.AllKeys.All(k => k == null))
            {
                IsError = true;
                ErrorMessage = "The start packet holds no name=value pair.";
                return;
            }
            origintype = values["origintype"];
            dbid = values["dbid"];
            dbname = values["dbname"];
            username = values["username"];
            password = values["password"];
            usertoken = values["usertoken"];
            int language;
            lcid = int.TryParse(values["lcid"], out language) ? language : 0;
            entryrole = values["entryrole"];
            appid = values["appid"];
            opentoken = values["opentoken"];
            timestamp = values["timestamp"];
            signeddata = values["signeddata"];
        }
    }

    public class StartAppHomePageArgs
    {
        public string EntryRole { get; set; }

        public string AppId { get; set; }

        public int Lcid { get; set; }

        public string OpenToken { get; set; }

        public string ToBase64String()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)));
        }
    }

    public static class StartAppParameterUtils
    {
        /// <summary>What the home page opened after the start needs of the packet.</summary>
        public static StartAppHomePageArgs GetStartAppHomePageArgs(StartAppParameterProtocol sapp)
        {
            return new StartAppHomePageArgs { EntryRole = sapp.entryrole, AppId = sapp.appid, Lcid = sapp.lcid, OpenToken = sapp.opentoken };
        }
    }

    public enum PluginLoginType
    {
        UserName,
        DisplayUserID
    }

    /// <summary>A plug-in's login request.</summary>
    public class PluginLoginInfo
    {
        public PluginLoginType LoginType { get; set; }

        public AuthenticationType AuthenticateType { get; set; }

        public LoginMethod LoginMethod { get; set; }

        public ClientInfo ClientInfo { get; set; }

        public string AcctID { get; set; }

        public string AcctName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool PasswordIsEncrypted { get; set; }

        public string UserToken { get; set; }

        public bool IsSameUserToken { get; set; }

        public string EntryRole { get; set; }

        public int Lcid { get; set; }

        public string OpenToken { get; set; }

        public string AppId { get; set; }

        public string Timestamp { get; set; }

        public string SignedData { get; set; }
    }

    public static class LoginInfoBase
    {
        public static LoginInfo GetLoginInfo(PluginLoginInfo info)
        {
            return new LoginInfo
            {
                AcctID = info.AcctID,
                Username = info.Username,
                Password = info.Password,
                PasswordIsEncrypted = info.PasswordIsEncrypted,
                AuthenticateType = info.AuthenticateType,
                LoginMethod = info.LoginMethod,
                UserToken = info.UserToken,
                EntryRole = info.EntryRole,
                Lcid = info.Lcid,
                ClientInfo = info.ClientInfo
            };
        }
    }

    public static class LoginResultTypeExtensions
    {
        /// <summary>Whether the user is logged in: a success, also one that logged out the user's other client.</summary>
        public static bool IsSuccessfull(this LoginResultType type)
        {
            return type == LoginResultType.Success || type == LoginResultType.OtherClientLoginOut;
        }
    }
}

namespace Kingdee.BOS.Authentication.CasAuth
{
    public class CasClientConfiguration
    {
        public bool SingleSignOut { get; set; }

        public bool AllowDebug { get; set; }
    }

    /// <summary>The CAS client: its settings (CasServerUrl, CasSingleSignOut, CasAllowDebug) and the CAS server's addresses.</summary>
    public static class KDCasUtils
    {
        public static CasClientConfiguration GetConfig(HttpRequest request)
        {
            return new CasClientConfiguration
            {
                SingleSignOut = string.Equals(KDConfiguration.GetValue("CasSingleSignOut"), "true", StringComparison.OrdinalIgnoreCase),
                AllowDebug = string.Equals(KDConfiguration.GetValue("CasAllowDebug"), "true", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>The CAS server's logout, which returns to this site.</summary>
        public static string GetLogoutUrl(HttpRequest request)
        {
            return KDConfiguration.GetValue("CasServerUrl") + "logout?service=" + HttpUtility.UrlEncode(request.Url.GetLeftPart(UriPartial.Authority) + "/");
        }

        /// <summary>Forgets that the CAS server sent the user back after a logout.</summary>
        public static void ClearLogoutFlag(HttpContext context)
        {
            if (context.Session != null) context.Session.Remove("CasLogoutFlag");
        }

        /// <summary>Keeps the referring page's isokey for the requests of the same site; the stand-in's pages carry none.</summary>
        public static void InitReqIsoKeyByReffer(HttpRequest request)
        {
        }

        /// <summary>Whether the CAS server issued the ticket (ciphered as a login cipher's a password) to the user.</summary>
        internal static bool CheckTicket(string userName, string cipheredTicket)
        {
            return HostDb.Query(DataCenterService.GetManagementDataCenterContext(""), "SELECT FTICKET FROM T_BAS_CASTICKET WHERE FUSERNAME=@user",
                    new[] { new SqlParam("@user", KDDbType.String, userName) }).Rows.Cast<System.Data.DataRow>()
                .Any(r => Util.ConfidentialDataSecurityUtil.CipherText(Convert.ToString(r[0])) == cipheredTicket);
        }
    }

    /// <summary>The start results of CAS logins, by the request's ticket.</summary>
    public class KDTicketStateManager
    {
        private readonly Dictionary<string, StartAppResult> results = new Dictionary<string, StartAppResult>();

        public static KDTicketStateManager Default { get; } = new KDTicketStateManager();

        public void SetLoginResult(HttpRequest request, StartAppResult result)
        {
            lock (results)
            {
                results[request.QueryString["ticket"] ?? ""] = result;
            }
        }
    }
}
