// Stand-in for the host platform: its web core, kept in the host process's memory: the users' sessions by
// user token (CommonSession, with a session manager each), the users online, the user-experience counter
// (which writes to T_BAS_UECOUNTER), the performance context and the background worker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Web.Counter;

namespace Kingdee.BOS.Web.Core
{
    /// <summary>A logged-in user's web session, by user token.</summary>
    public class CommonSession
    {
        private static readonly Dictionary<string, CommonSession> sessions = new Dictionary<string, CommonSession>();

        private CommonSession(Context ctx)
        {
            Context = ctx;
            SessionManager = new SessionManager();
        }

        private Context Context { get; set; }

        public SessionManager SessionManager { get; private set; }

        /// <summary>The web session of the token, which its first use makes (without a context).</summary>
        public static CommonSession GetCurrent(string userToken)
        {
            if (userToken == null) return null;
            lock (sessions)
            {
                CommonSession session;
                if (!sessions.TryGetValue(userToken, out session)) sessions.Add(userToken, session = new CommonSession(null));
                return session;
            }
        }

        public static Context GetContext(string userToken)
        {
            CommonSession session = GetCurrent(userToken);
            return session == null ? null : session.Context;
        }

        public static void AddOrUpdateContext(string userToken, Context ctx)
        {
            lock (sessions)
            {
                CommonSession session;
                if (sessions.TryGetValue(userToken, out session)) session.Context = ctx;
                else sessions.Add(userToken, new CommonSession(ctx));
            }
        }

        public static void ClearUserSession(string userToken)
        {
            lock (sessions)
            {
                sessions.Remove(userToken);
            }
        }

        internal static bool HoldsUser(string dbId, string userName)
        {
            lock (sessions)
            {
                return sessions.Values.Any(s => s.Context != null && s.Context.DBId == dbId && s.Context.UserName == userName);
            }
        }
    }

    /// <summary>The objects of a user's web session, by page id and key, and the web form engine's services by name.</summary>
    public class SessionManager
    {
        private readonly List<KeyValuePair<string, object>> objects = new List<KeyValuePair<string, object>>();
        private readonly Dictionary<string, Type> services = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "service100", typeof(Kingdee.BOS.Web.DynamicForm.DynamicWebFormController) },
            { "ListService", typeof(Kingdee.BOS.Web.List.ListController) },
            { "SysReportService", typeof(Kingdee.BOS.Web.Report.SysReportController) },
            { "SysReportFilterService", typeof(Kingdee.BOS.Web.ReportFilter.SysReportFilterController) }
        };

        public UECounter UECounter { get; set; }

        public void AddService(string name, Type type)
        {
            lock (services) services[name] = type;
        }

        public Type GetService(string name)
        {
            lock (services)
            {
                Type type;
                return services.TryGetValue(name, out type) ? type : null;
            }
        }

        public T Get<T>(string pageId, string key) where T : class
        {
            lock (objects) return objects.Where(o => o.Key == pageId + "/" + key).Select(o => o.Value).FirstOrDefault() as T;
        }

        internal void Put(string pageId, string key, object value)
        {
            lock (objects)
            {
                objects.RemoveAll(o => o.Key == pageId + "/" + key);
                objects.Add(new KeyValuePair<string, object>(pageId + "/" + key, value));
            }
        }

        public List<KeyValuePair<string, object>> GetAllObjct()
        {
            lock (objects) return objects.ToList();
        }

        public void ClearPageSession(string pageId)
        {
            lock (objects) objects.RemoveAll(o => o.Key.StartsWith(pageId + "/", StringComparison.Ordinal));
        }

        public void Clear()
        {
            lock (objects) objects.Clear();
        }

        /// <summary>Writes the session's keys to the log.</summary>
        public void WriteKeyLog()
        {
            lock (objects) Kingdee.BOS.Log.Logger.Info("SessionManager", string.Join(",", objects.Select(o => o.Key)));
        }
    }

    /// <summary>The users online, by user token.</summary>
    public static class BusinessObjectUsers
    {
        private static readonly Dictionary<string, Context> online = new Dictionary<string, Context>();
        private static readonly HashSet<string> kicked = new HashSet<string>();

        /// <summary>Notes the user online; true when the same user of the data centre is online under another token.</summary>
        public static bool AddLogging(Context ctx, LoginInfo loginInfo, LoginResult loginResult)
        {
            lock (online)
            {
                bool elsewhere = online.Any(p => p.Key != ctx.UserToken && p.Value.DBId == ctx.DBId && p.Value.UserName == ctx.UserName);
                online[ctx.UserToken] = ctx;
                return elsewhere;
            }
        }

        /// <summary>Takes the user offline: the token's web session keeps its objects, but no context.</summary>
        public static void KickOffUser(Context ctx, string userToken, bool notify)
        {
            lock (online)
            {
                online.Remove(userToken);
                kicked.Add(userToken);
            }
            CommonSession.AddOrUpdateContext(userToken, null);
        }

        /// <summary>Whether the user's session has ended (it was kicked off), with the message for the client.</summary>
        public static bool CheckNeedEndedResponse(Context ctx, out string message)
        {
            bool ended = CheckNeedEndedResponse(ctx);
            message = ended ? "Your session was ended by another login." : "";
            return ended;
        }

        public static bool CheckNeedEndedResponse(Context ctx)
        {
            lock (online) return kicked.Contains(ctx.UserToken);
        }
    }
}

namespace Kingdee.BOS.Web.Counter
{
    /// <summary>A user's user-experience counter: the counted calls, written to T_BAS_UECOUNTER on commit.</summary>
    public class UECounter
    {
        private readonly Context ctx;
        private readonly List<CounterInfo> counts = new List<CounterInfo>();
        private readonly Dictionary<string, string> parents = new Dictionary<string, string>();

        public UECounter(Context ctx)
        {
            this.ctx = ctx;
        }

        public void Add(CounterInfo info)
        {
            lock (counts) counts.Add(info);
        }

        /// <summary>Notes the page that a counted call opened, under the page it was opened from.</summary>
        public void RecordPagePreCounterKey(string pageId, string parentPageId)
        {
            lock (counts) parents[pageId] = parentPageId;
        }

        public void Commit()
        {
            lock (counts)
            {
                foreach (CounterInfo info in counts)
                {
                    string parent;
                    parents.TryGetValue(info.PageId ?? "", out parent);
                    HostDb.Execute(ctx, "INSERT INTO T_BAS_UECOUNTER (FFUNCTIONKEY, FPAGEID, FPARENTPAGEID, FMILLISECONDS) VALUES (@key, @page, @parent, @ms)", new[]
                    {
                        new SqlParam("@key", KDDbType.String, info.FunctionKey), new SqlParam("@page", KDDbType.String, info.PageId),
                        new SqlParam("@parent", KDDbType.String, parent), new SqlParam("@ms", KDDbType.String, info.Milliseconds)
                    });
                }
                counts.Clear();
            }
        }
    }
}

namespace Kingdee.BOS.Performance.Common
{
    public class PerformanceContext
    {
        public static PerformanceContext Create()
        {
            return new PerformanceContext();
        }

        public string UserTransactionId { get; set; }
    }
}

namespace Kingdee.BOS.KDThread
{
    public class AsynResult
    {
        public Exception Exception { get; internal set; }
    }

    /// <summary>Runs work on the thread pool, then hands its outcome to the callback.</summary>
    public static class MainWorker
    {
        public static void QuequeTask(Action work, Action<AsynResult> callback)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = new AsynResult();
                try { work(); }
                catch (Exception ex) { result.Exception = ex; }
                callback(result);
            });
        }
    }
}
