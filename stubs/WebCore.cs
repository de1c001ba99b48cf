// Stand-in for the host platform: its web core, kept in the host process's memory: the users' sessions by
// user token (CommonSession, with a session manager each), the users online, the user-experience counter,
// the performance context and the background worker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS.Authentication;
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

        public static CommonSession GetCurrent(string userToken)
        {
            lock (sessions)
            {
                CommonSession session;
                return userToken != null && sessions.TryGetValue(userToken, out session) ? session : null;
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
                return sessions.Values.Any(s => s.Context.DBId == dbId && s.Context.UserName == userName);
            }
        }
    }

    /// <summary>The objects of a user's web session (its pages' objects are keyed by page id first).</summary>
    public class SessionManager
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public UECounter UECounter { get; set; }

        public object GetAllObjct()
        {
            return objects.ToList();
        }

        public void ClearPageSession(string pageId)
        {
            foreach (string key in objects.Keys.Where(k => k.StartsWith(pageId, StringComparison.Ordinal)).ToList())
            {
                objects.Remove(key);
            }
        }

        public void Clear()
        {
            objects.Clear();
        }
    }

    /// <summary>The users online, by user token.</summary>
    public static class BusinessObjectUsers
    {
        private static readonly Dictionary<string, Context> online = new Dictionary<string, Context>();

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

        public static void KickOffUser(Context ctx, string userToken, bool notify)
        {
            lock (online)
            {
                online.Remove(userToken);
            }
        }
    }
}

namespace Kingdee.BOS.Web.Counter
{
    /// <summary>A user's user-experience counter. The stand-in counts nothing, so a commit has nothing to write.</summary>
    public class UECounter
    {
        public UECounter(Context ctx)
        {
        }

        public void Commit()
        {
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

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IDynamicFormView
    {
        void Close();
    }
}
