// Stand-in for the host platform: its service framework (KDServiceFx), which creates a service per
// request with a KDServiceContext, keeps the caller's session, and reads the site's settings.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace Kingdee.BOS.ServiceFacade.KDServiceFx
{
    /// <summary>The base of every service: the host creates one per request.</summary>
    public class KDBaseService
    {
        public KDBaseService(KDServiceContext context)
        {
            KDContext = context;
        }

        public KDServiceContext KDContext { get; private set; }

        protected string UserAgent
        {
            get { return KDContext.RequestExtractor.UserAgent; }
        }

        /// <summary>The caller's IP address and machine name.</summary>
        protected Tuple<string, string> GetClientInfo(HttpContext context)
        {
            return Tuple.Create(context.Request.UserHostAddress, context.Request.UserHostName);
        }
    }

    /// <summary>What the host hands to a service: the web request and the caller's session.</summary>
    public class KDServiceContext
    {
        public KDServiceContext(HttpContext context, KDServiceSession session)
        {
            WebContext = new KDWebContext(context);
            RequestExtractor = new RequestExtractor(context);
            Session = session;
        }

        public KDServiceSession Session { get; private set; }

        public KDWebContext WebContext { get; private set; }

        public RequestExtractor RequestExtractor { get; private set; }
    }

    public class KDWebContext
    {
        public KDWebContext(HttpContext context)
        {
            Context = context;
        }

        public HttpContext Context { get; private set; }
    }

    public class RequestExtractor
    {
        private readonly HttpContext context;

        public RequestExtractor(HttpContext context)
        {
            this.context = context;
        }

        public string UserAgent
        {
            get { return context == null ? null : context.Request.UserAgent; }
        }
    }

    /// <summary>One caller's session: its logged-in context and its values.</summary>
    public class KDServiceSession
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public KDServiceSession(string sessionId)
        {
            SessionId = sessionId;
            SessionManager.Add(this);
        }

        public string SessionId { get; private set; }

        public Context AppContext { get; set; }

        /// <summary>The session's user token: its logged-in context's.</summary>
        public string Token
        {
            get { return AppContext == null ? null : AppContext.UserToken; }
        }

        public string UserName { get; set; }

        public object this[string key]
        {
            get
            {
                object value;
                return values.TryGetValue(key, out value) ? value : null;
            }
            set { values[key] = value; }
        }

        public IEnumerable<string> Keys
        {
            get { return values.Keys.ToList(); }
        }

        public void Remove(string key)
        {
            values.Remove(key);
        }
    }

    /// <summary>The host's live sessions, by session id.</summary>
    public static class SessionManager
    {
        private static readonly Dictionary<string, KDServiceSession> sessions = new Dictionary<string, KDServiceSession>();
        private static readonly HashSet<string> loggedOut = new HashSet<string>();

        internal static void Add(KDServiceSession session)
        {
            lock (sessions)
            {
                sessions[session.SessionId] = session;
            }
        }

        internal static KDServiceSession GetBySessionId(string sessionId)
        {
            lock (sessions)
            {
                KDServiceSession session;
                if (!sessions.TryGetValue(sessionId, out session)) return null;
                if (session.Token != null && loggedOut.Contains(session.Token)) session.AppContext = null;
                return session;
            }
        }

        public static KDServiceSession GetByUserToken(string userToken)
        {
            lock (sessions)
            {
                return loggedOut.Contains(userToken) ? null : sessions.Values.FirstOrDefault(s => s.AppContext != null && s.AppContext.UserToken == userToken);
            }
        }

        /// <summary>Ends the login of the user token: the sessions that hold its context hold none from their next use on.</summary>
        internal static void LogOut(string userToken)
        {
            lock (sessions) loggedOut.Add(userToken);
        }
    }

    /// <summary>The site's settings: the appSettings of the host program's configuration file.</summary>
    public class KDConfiguration
    {
        // Read from the file itself: once System.Web has a request, ConfigurationManager.AppSettings looks for a web.config.
        private static readonly KeyValueConfigurationCollection settings = ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile },
            ConfigurationUserLevel.None).AppSettings.Settings;

        public static KDConfiguration Current { get; } = new KDConfiguration();

        public static string GetValue(string key)
        {
            KeyValueConfigurationElement setting = settings[key];
            return setting == null ? null : setting.Value;
        }

        public bool IsManagementSite
        {
            get { return string.Equals(GetValue("isManagementSite"), "true", StringComparison.OrdinalIgnoreCase); }
        }

        public string ManagementSiteUrl
        {
            get { return GetValue("ManagementSiteUrl"); }
        }

        public string YSCDefaultLink
        {
            get { return GetValue("YSCDefaultLink"); }
        }

        public string GetAppSettingItemValue(string key)
        {
            return GetValue(key);
        }

        public bool IsStartWriteDebugLog
        {
            get { return string.Equals(GetValue("IsStartWriteDebugLog"), "true", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsAllowMobileStat
        {
            get { return string.Equals(GetValue("IsAllowMobileStat"), "true", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The external login plug-ins: "type, assembly" names separated by ';'.</summary>
        public string CurrentLoginExtrenalPlugIn
        {
            get { return GetValue("LoginExternalPlugIns"); }
        }

        /// <summary>The client's control plug-ins: the settings named ClientCustomControl.&lt;key&gt;.</summary>
        public Dictionary<string, string> GetClientCustomControls()
        {
            return Prefixed("ClientCustomControl.");
        }

        public Dictionary<string, string> GetTextBlockRules()
        {
            return Prefixed("TextBlockRule.");
        }

        public Dictionary<string, string> GetUrlBlockRules()
        {
            return Prefixed("UrlBlockRule.");
        }

        /// <summary>The login page's links: the setting LoginExtLinks, a JSON array.</summary>
        public List<LoginExtLink> GetLoginExtLinks()
        {
            string links = GetValue("LoginExtLinks");
            return string.IsNullOrWhiteSpace(links) ? new List<LoginExtLink>() : JsonConvert.DeserializeObject<List<LoginExtLink>>(links);
        }

        private static Dictionary<string, string> Prefixed(string prefix)
        {
            return settings.AllKeys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
                .ToDictionary(k => k.Substring(prefix.Length), k => settings[k].Value);
        }

        internal static IEnumerable<KeyValuePair<string, string>> All()
        {
            return settings.AllKeys.Select(k => new KeyValuePair<string, string>(k, settings[k].Value));
        }
    }

    public class LoginExtLink
    {
        public bool Enabled { get; set; }

        public string Id { get; set; }

        public string Icon { get; set; }

        public string Url { get; set; }

        /// <summary>JSON text: the title in each language.</summary>
        public string Title { get; set; }

        public string Description { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }

    /// <summary>The settings of a service type: the stand-in's services share the site's settings.</summary>
    public static class CommonUtil
    {
        public static string GetTypeKeyConfig(string key)
        {
            return KDConfiguration.GetValue(key);
        }

        public static IEnumerable<KeyValuePair<string, string>> GetTypeConfig(Type serviceType)
        {
            return KDConfiguration.All();
        }
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceFx.BaseStructure
{
    public enum ClickOnceType
    {
        Client,
        Develop,
        Report
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceFx.ComponentModel
{
    public class JsonSerializerProxy
    {
        public JsonSerializerProxy(System.Text.Encoding encoding)
        {
        }

        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}

namespace Kingdee.BOS.VersionInfor
{
    public static class VersionBase
    {
        /// <summary>The version of the platform's assembly: the stand-in's own.</summary>
        public static string GetKingdeeBOSDllVer()
        {
            return typeof(VersionBase).Assembly.GetName().Version.ToString();
        }
    }
}
