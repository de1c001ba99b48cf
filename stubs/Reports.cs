// Stand-in for the host platform: system reports over a form's records (a report instance keeps its rows in
// temporary tables, its columns named by field keys), the report pages of the web form engine, schedules
// (rows of T_BAS_SCHEDULE, each run by its executor class), and service routing (routes in the management
// centre's T_BAS_SERVICEROUTE); a routed proxy calls the service in this process and sends no traffic.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Model.Report;
using Kingdee.BOS.ServiceFacade.KDServiceClientFx;
using Kingdee.BOS.ServiceFacade.KDServiceEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.Web.DynamicForm;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core.Report
{
    /// <summary>A report of a form's records: an OQL filter, and the fields that group (tree, move) or cross it.</summary>
    public class ReportServiceParameter
    {
        public Context Context { get; set; }

        public string FormId { get; set; }

        public string Filter { get; set; }

        /// <summary>The temporary table of the report's rows, once they are built.</summary>
        public string TempTableName { get; set; }

        public string GroupKey { get; set; }

        public string ColumnKey { get; set; }

        public string ValueKey { get; set; }
    }

    public class MoveReportServiceParameter : ReportServiceParameter
    {
        /// <summary>Which of the list's values the report shows.</summary>
        public int CurrentIndex { get; set; }
    }

    public interface IReportData
    {
        string TempTableName { get; }

        int RowCount { get; }

        DataTable DataSource { get; }
    }

    public class ReportData : IReportData
    {
        public string TempTableName { get; set; }

        public int RowCount { get; set; }

        public DataTable DataSource { get; set; }
    }

    public interface ITreeReport
    {
        List<TreeReportNode> Nodes { get; }
    }

    public class TreeReportNode
    {
        public object Key { get; set; }

        public int RowCount { get; set; }
    }

    public class TreeReport : ITreeReport
    {
        public List<TreeReportNode> Nodes { get; set; }
    }

    public interface IPivotGridReport
    {
        List<object> RowHeaders { get; }

        List<object> ColumnHeaders { get; }

        decimal[][] Values { get; }
    }

    public class PivotGridReport : IPivotGridReport
    {
        public List<object> RowHeaders { get; set; }

        public List<object> ColumnHeaders { get; set; }

        public decimal[][] Values { get; set; }
    }

    /// <summary>A list of the group field's values, and the report of the current one.</summary>
    public interface IMoveReport
    {
        List<object> Keys { get; }

        IReportData Report { get; }
    }

    public class MoveReport : IMoveReport
    {
        public List<object> Keys { get; set; }

        public IReportData Report { get; set; }
    }

    public class MoveRptAllPage
    {
        public List<IReportData> Pages { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListHeader
    {
        public ListHeader()
        {
            Children = new List<ListHeader>();
        }

        public string Key { get; set; }

        public object Caption { get; set; }

        internal List<ListHeader> Children { get; private set; }

        public IEnumerable<ListHeader> GetChilds()
        {
            return Children;
        }
    }
}

namespace Kingdee.BOS.Model.Report
{
    public class ReportTitle
    {
        public string TitleKey { get; set; }

        public object TitleValue { get; set; }
    }

    /// <summary>A report page's model: its titles, its column headers (the fields), and its rows.</summary>
    public class SysReportModel : IDynamicFormModel
    {
        public List<ReportTitle> ReportTitles { get; set; }

        public ListHeader ReportHeader { get; set; }

        public DataTable DataSource { get; set; }

        public object GetValue(string key, int row)
        {
            return DataSource.Rows[row][key];
        }

        public void SetValue(string key, object value, int row)
        {
            DataSource.Rows[row][key] = value;
        }

        public void SetItemValueByNumber(string key, string number, int row)
        {
            SetValue(key, number, row);
        }
    }
}

namespace Kingdee.BOS.Web.Report
{
    /// <summary>A report page: its model holds the form's records as rows, titled with the form's name.</summary>
    public class SysReportController : DynamicWebFormController
    {
        protected override DynamicFormView CreateView(FormMetadata metadata, DynamicFormOpenParameter open)
        {
            var header = new ListHeader();
            header.Children.AddRange(metadata.BusinessInfo.Head.Fields.Select(f => new ListHeader { Key = f.Key, Caption = f.Name ?? f.Key }));
            return new ReportView(Context, metadata, open, Session, new SysReportModel
            {
                ReportTitles = new List<ReportTitle> { new ReportTitle { TitleKey = "FormName", TitleValue = metadata.Name } },
                ReportHeader = header,
                DataSource = QueryServiceHelper.GetDataTable(Context, new QueryBuilderParemeter { FormId = metadata.Id }, null)
            });
        }

        private class ReportView : DynamicFormView
        {
            private readonly SysReportModel model;

            public ReportView(Context ctx, FormMetadata metadata, DynamicFormOpenParameter open, Web.Core.SessionManager session, SysReportModel model)
                : base(ctx, metadata, open, session)
            {
                this.model = model;
            }

            public override IDynamicFormModel Model
            {
                get { return model; }
            }
        }
    }

    public class MoveReportController : SysReportController
    {
    }

    public class TreeReportController : SysReportController
    {
    }
}

namespace Kingdee.BOS.Web.Report.SQLReport
{
    public class SQLReportController : SysReportController
    {
    }
}

namespace Kingdee.BOS.Web.Report.CrossReport
{
    public class CrossReportController : SysReportController
    {
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class SysReportServiceHelper
    {
        // the temporary tables of each open report instance, by data centre and form
        private static readonly Dictionary<string, List<string>> instances = new Dictionary<string, List<string>>();

        /// <summary>Rows startRow to endRow (from 1) of a report's temporary table, in the order given.</summary>
        public static DataTable GetData(Context ctx, string tableName, int startRow, int endRow, string orderInfo)
        {
            return HostDb.Query(ctx, string.Format("SELECT * FROM {0}{1} LIMIT @count OFFSET @skip", tableName, string.IsNullOrWhiteSpace(orderInfo) ? "" : " ORDER BY " + orderInfo),
                new[] { new SqlParam("@count", KDDbType.String, endRow - startRow + 1), new SqlParam("@skip", KDDbType.String, startRow - 1) });
        }

        /// <summary>Builds the report's rows (its filter, plus extra) into a new temporary table of the instance.</summary>
        private static ReportData Build(ReportServiceParameter parameter, string extraFilter = null, params SqlParam[] values)
        {
            Context ctx = parameter.Context;
            string filter = string.Join(" AND ", new[] { parameter.Filter, extraFilter }.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => "(" + f + ")"));
            string sql = QueryServiceHelper.GetQueryObject(ctx, new QueryBuilderParemeter { FormId = parameter.FormId, Filter = filter }).Sql;
            string table = DBServiceHelper.CreateTemporaryTableName(ctx);
            HostDb.Execute(ctx, "CREATE TABLE " + table + " AS " + sql, values);
            lock (instances)
            {
                string instance = ctx.DBId + "/" + parameter.FormId;
                if (!instances.ContainsKey(instance)) instances[instance] = new List<string>();
                instances[instance].Add(table);
            }
            return new ReportData { TempTableName = table, RowCount = Convert.ToInt32(HostDb.Query(ctx, "SELECT COUNT(*) FROM " + table).Rows[0][0]) };
        }

        public static IReportData GetReportData(ReportServiceParameter parameter)
        {
            ReportData data = Build(parameter);
            parameter.TempTableName = data.TempTableName;
            return data;
        }

        /// <summary>The report with all its rows.</summary>
        public static IReportData GetExportData(ReportServiceParameter parameter)
        {
            ReportData data = (ReportData)GetReportData(parameter);
            data.DataSource = HostDb.Query(parameter.Context, "SELECT * FROM " + data.TempTableName);
            return data;
        }

        /// <summary>The report's rows grouped by the group field: a node a value, with its number of rows.</summary>
        public static ITreeReport GetTreeReportData(ReportServiceParameter parameter)
        {
            IReportData data = GetReportData(parameter);
            return new TreeReport
            {
                Nodes = HostDb.Query(parameter.Context, string.Format("SELECT {0}, COUNT(*) FROM {1} GROUP BY {0} ORDER BY {0}", parameter.GroupKey, data.TempTableName)).Rows.Cast<DataRow>()
                    .Select(r => new TreeReportNode { Key = r[0], RowCount = Convert.ToInt32(r[1]) }).ToList()
            };
        }

        /// <summary>The sums of the value field, by the group field's values (rows) and the column field's (columns).</summary>
        public static IPivotGridReport GetCrossReportData(ReportServiceParameter parameter)
        {
            IReportData data = GetReportData(parameter);
            DataTable sums = HostDb.Query(parameter.Context, string.Format("SELECT {0}, {1}, SUM({2}) FROM {3} GROUP BY {0}, {1}", parameter.GroupKey, parameter.ColumnKey, parameter.ValueKey, data.TempTableName));
            List<object> rows = sums.Rows.Cast<DataRow>().Select(r => r[0]).Distinct().OrderBy(v => v).ToList();
            List<object> columns = sums.Rows.Cast<DataRow>().Select(r => r[1]).Distinct().OrderBy(v => v).ToList();
            return new PivotGridReport
            {
                RowHeaders = rows,
                ColumnHeaders = columns,
                Values = rows.Select(row => columns.Select(column => sums.Rows.Cast<DataRow>().Where(r => Equals(r[0], row) && Equals(r[1], column))
                    .Select(r => Convert.ToDecimal(r[2])).FirstOrDefault()).ToArray()).ToArray()
            };
        }

        /// <summary>The group field's values, and the report of the current one.</summary>
        public static IMoveReport GetListAndReportData(MoveReportServiceParameter parameter)
        {
            List<object> keys = Keys(parameter);
            return new MoveReport { Keys = keys, Report = Build(parameter, parameter.GroupKey + "=@key", new SqlParam("@key", KDDbType.String, keys[parameter.CurrentIndex])) };
        }

        /// <summary>The report of each of the group field's values, with its rows.</summary>
        public static MoveRptAllPage ExportMoveRptAllPage(MoveReportServiceParameter parameter)
        {
            return new MoveRptAllPage
            {
                Pages = Keys(parameter).Select(key =>
                {
                    ReportData page = Build(parameter, parameter.GroupKey + "=@key", new SqlParam("@key", KDDbType.String, key));
                    page.DataSource = HostDb.Query(parameter.Context, "SELECT * FROM " + page.TempTableName);
                    return (IReportData)page;
                }).ToList()
            };
        }

        private static List<object> Keys(ReportServiceParameter parameter)
        {
            IReportData data = GetReportData(parameter);
            return HostDb.Query(parameter.Context, string.Format("SELECT DISTINCT {0} FROM {1} ORDER BY {0}", parameter.GroupKey, data.TempTableName)).Rows.Cast<DataRow>().Select(r => r[0]).ToList();
        }

        public static void DropTempTable(ReportServiceParameter parameter)
        {
            DBServiceHelper.DeleteTemporaryTableName(parameter.Context, new[] { parameter.TempTableName });
        }

        /// <summary>Drops every temporary table that the form's report instance made.</summary>
        public static void CloseReportInstance(ReportServiceParameter parameter)
        {
            List<string> tables;
            lock (instances)
            {
                string instance = parameter.Context.DBId + "/" + parameter.FormId;
                if (!instances.TryGetValue(instance, out tables)) return;
                instances.Remove(instance);
            }
            DBServiceHelper.DeleteTemporaryTableName(parameter.Context, tables.ToArray());
        }
    }
}

namespace Kingdee.BOS.Core
{
    /// <summary>A scheduled job of a provider, run by its executor: a class with a method Run(Context).</summary>
    public class Schedule
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Provider { get; set; }

        public string ExecutorType { get; set; }

        public string Status { get; set; }

        public string LastRunTime { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class PaaSScheduleServiceHelper
    {
        /// <summary>The schedules of the providers (all, when none is given).</summary>
        public static IList<Schedule> GetAllScheduleList(Context ctx, List<string> providers)
        {
            return HostDb.Query(ctx, "SELECT FID, FNAME, FPROVIDER, FEXECUTORTYPE, FSTATUS, FLASTRUNTIME FROM T_BAS_SCHEDULE ORDER BY FID").Rows.Cast<DataRow>()
                .Where(r => providers == null || providers.Count == 0 || providers.Contains(r[2] as string))
                .Select(r => new Schedule { Id = (string)r[0], Name = r[1] as string, Provider = r[2] as string, ExecutorType = r[3] as string, Status = r[4] as string, LastRunTime = r[5] as string }).ToList();
        }

        /// <summary>Runs the schedule's executor, and notes when it ran and how it ended.</summary>
        public static void RunSchedule(Context ctx, Schedule schedule)
        {
            string status = "Completed";
            try
            {
                object executor = Activator.CreateInstance(Type.GetType(schedule.ExecutorType, true));
                executor.GetType().GetMethod("Run", new[] { typeof(Context) }).Invoke(executor, new object[] { ctx });
            }
            catch (Exception ex)
            {
                status = "Failed: " + (ex.InnerException ?? ex).Message;
            }
            HostDb.Execute(ctx, "UPDATE T_BAS_SCHEDULE SET FSTATUS=@status, FLASTRUNTIME=@time WHERE FID=@id", new[]
            {
                new SqlParam("@status", KDDbType.String, status), new SqlParam("@time", KDDbType.String, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new SqlParam("@id", KDDbType.String, schedule.Id)
            });
        }

        /// <summary>Sets the schedules of the providers ready to run again.</summary>
        public static void InitSchedule(Context ctx, List<string> services)
        {
            foreach (string provider in services)
            {
                HostDb.Execute(ctx, "UPDATE T_BAS_SCHEDULE SET FSTATUS='Ready', FLASTRUNTIME=NULL WHERE FPROVIDER=@provider", new[] { new SqlParam("@provider", KDDbType.String, provider) });
            }
        }
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceEntity
{
    public class ResultInfo<T>
    {
        public T Result { get; set; }

        public bool Successful { get; set; }

        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceClientFx
{
    public enum RouterMode
    {
        HttpServiceMode,
        WcfServiceMode
    }

    /// <summary>Where a service of a publisher is: the class that serves it, its URI and its mode.</summary>
    public class ServiceRouteItem
    {
        public string Key { get; set; }

        public string Publisher { get; set; }

        public string Interface { get; set; }

        public string Uri { get; set; }

        public RouterMode Mode { get; set; }
    }

    public static class ServiceRouteEngine
    {
        internal static IEnumerable<ServiceRouteItem> Routes(string where, params SqlParam[] values)
        {
            return HostDb.Query(DataCenterService.GetManagementDataCenterContext(""), "SELECT FKEY, FPUBLISHER, FINTERFACE, FURI, FMODE FROM T_BAS_SERVICEROUTE WHERE " + where, values).Rows.Cast<DataRow>()
                .Select(r => new ServiceRouteItem { Key = (string)r[0], Publisher = (string)r[1], Interface = (string)r[2], Uri = r[3] as string, Mode = (RouterMode)Convert.ToInt32(r[4]) });
        }

        public static ServiceRouteItem GetRouteItem(string key, string publisher)
        {
            return Routes("FKEY=@key AND FPUBLISHER=@publisher", new SqlParam("@key", KDDbType.String, key), new SqlParam("@publisher", KDDbType.String, publisher)).FirstOrDefault();
        }

        public static string GetServiceUri(string key, string publisher)
        {
            ServiceRouteItem route = GetRouteItem(key, publisher);
            return route == null ? null : route.Uri;
        }
    }

    public static class AbstractClientProxyFactory
    {
        public static ClientProxy GetService(string interfaceName, string publisher)
        {
            ServiceRouteItem route = ServiceRouteEngine.Routes("FPUBLISHER=@publisher", new SqlParam("@publisher", KDDbType.String, publisher))
                .FirstOrDefault(r => Type.GetType(r.Interface).AssemblyQualifiedName == interfaceName);
            return new ClientProxy(Type.GetType(interfaceName, true), route == null ? RouterMode.HttpServiceMode : route.Mode);
        }
    }

    /// <summary>A client of a routed service. The stand-in calls the service's class in this process, in a session of its own.</summary>
    public class ClientProxy
    {
        private readonly Type service;

        internal ClientProxy(Type service, RouterMode mode)
        {
            this.service = service;
            Mode = mode;
        }

        public string HostURL { get; set; }

        public RouterMode Mode { get; private set; }

        public ResultInfo<string> AgentInvoke(string serviceName, string method, string publisher, object[] args)
        {
            return Invoke<string>(method, args);
        }

        /// <summary>The method's answer (as JSON, for a string), or its error's message.</summary>
        public ResultInfo<T> Invoke<T>(string method, object[] args)
        {
            try
            {
                object instance = typeof(KDBaseService).IsAssignableFrom(service)
                    ? Activator.CreateInstance(service, new KDServiceContext(null, new KDServiceSession(Guid.NewGuid().ToString("N")))) : Activator.CreateInstance(service);
                var info = service.GetMethods().First(m => m.Name == method && m.GetParameters().Length == args.Length);
                object result = info.Invoke(instance, info.GetParameters().Select((p, i) => JsonConvert.DeserializeObject(JsonConvert.SerializeObject(args[i]), p.ParameterType)).ToArray());
                return new ResultInfo<T> { Successful = true, Result = typeof(T) == typeof(string) ? (T)(object)JsonConvert.SerializeObject(result) : (T)result };
            }
            catch (Exception ex)
            {
                return new ResultInfo<T> { Successful = false, Message = (ex.InnerException ?? ex).Message };
            }
        }
    }
}
