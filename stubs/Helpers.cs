// Stand-in for the host platform: small helpers and their types: OQL filters, the operation log, the
// servers' paths and host names, the logger, and the localised texts.
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using Kingdee.BOS.Core.Log;

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>A filter of a query: each item's text is a WHERE condition.</summary>
    public class OQLFilter : List<OQLFilterHeadEntityItem>
    {
        public static OQLFilter CreateHeadEntityFilter(string filterString)
        {
            return new OQLFilter { new OQLFilterHeadEntityItem { FilterString = filterString } };
        }
    }

    public class OQLFilterHeadEntityItem
    {
        public string FilterString { get; set; }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public class LogObject
    {
        public string OperateName { get; set; }

        public string Description { get; set; }

        public string SubSystemId { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class LogServiceHelper
    {
        /// <summary>Adds the entry to the data centre's operation log.</summary>
        public static void WriteLog(Context ctx, LogObject logObject)
        {
            HostDb.Execute(ctx, "INSERT INTO T_BAS_OPERATELOG (FOPERATENAME, FDESCRIPTION, FSUBSYSTEMID, FDATETIME) VALUES (@name, @description, @subsystem, @time)", new[]
            {
                new SqlParam("@name", KDDbType.String, logObject.OperateName),
                new SqlParam("@description", KDDbType.String, logObject.Description),
                new SqlParam("@subsystem", KDDbType.String, logObject.SubSystemId),
                new SqlParam("@time", KDDbType.String, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
            });
        }
    }

    /// <summary>The application and web servers: in the stand-in both are this process on this machine.</summary>
    public static class PathServiceHelper
    {
        public static string GetAppServerAssemblyPath(Context ctx)
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetWebServerAssemblyPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>The host that the caller reached the web server by, outside a request this machine's name.</summary>
        public static string GetWebServerHostName()
        {
            return HttpContext.Current != null ? HttpContext.Current.Request.Url.Host : Dns.GetHostName();
        }

        public static string GetAppServerHostName(Context ctx)
        {
            return Dns.GetHostName();
        }
    }
}

namespace Kingdee.BOS.Log
{
    /// <summary>The host's log: the stand-in writes to standard error (Trace would read a web.config within a request).</summary>
    public static class Logger
    {
        public static void Info(string category, string message)
        {
            Console.Error.WriteLine("{0}: {1}", category, message);
        }

        public static void Debug(string category, string message)
        {
            Info(category, message);
        }

        public static void Error(string category, string message, Exception exception)
        {
            Console.Error.WriteLine("{0}: {1}{2}{3}", category, message, Environment.NewLine, exception);
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        BOS,
        WEB,
        WEBCLIENT,
        SL,
        INTERFACE,
        UnitTest
    }

    /// <summary>The localised texts. The stand-in has no resource packs, so a text is its default (Chinese) one.</summary>
    public static class ResManager
    {
        public static string LoadKDString(string defaultText, string resourceId, SubSystemType subSystem, params object[] args)
        {
            return args.Length == 0 ? defaultText : string.Format(defaultText, args);
        }
    }
}
