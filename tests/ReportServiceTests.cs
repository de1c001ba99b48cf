/*
 * Tests the report service against four sales orders that the constructor saves. `Parameter`
 * builds the same grouped, crossed and valued settings for every call, optionally filtered.
 * `GetReportData` writes its rows into a temp table whose name comes back on the result and on the
 * parameter. `GetData` then pages through that table by row range, and `DropTempTable` and
 * `CloseReportInstance` remove such tables. The schedule service runs `CountingExecutor` by type
 * name, and the gateway routes keys of a publisher to the config service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Kingdee.BOS.ServiceFacade.ServicesStub.Report;
using Kingdee.BOS.ServiceFacade.ServicesStub.ScheduleService;
using Xunit;

namespace Tests
{
    /// <summary>A schedule's executor: it notes its run in the data centre.</summary>
    public class CountingExecutor
    {
        /// <summary>
        /// The schedule service loads this executor from the assembly-qualified name stored with
        /// schedule S1. Each run adds one `T_RUNS` row, which the test counts.
        /// </summary>
        public void Run(Context ctx)
        {
            Kingdee.BOS.ServiceHelper.DBServiceHelper.Execute(ctx, "INSERT INTO T_RUNS (FNAME) VALUES ('ran')");
        }
    }

    public class ReportServiceTests
    {
        private readonly Session session = new Session().LogIn(7, "ann");
        private readonly SysReportService reports;

        public ReportServiceTests()
        {
            SalesOrder.Save(session);
            // SO1 appears twice: as id 1 (Qty 5, status A) and as id 4 (Qty 2, status B). The
            // cross and tree results below are traced from these four rows.
            session.Sql("INSERT INTO T_SAL_ORDER VALUES (1, 'SO1', 5, 'A'), (2, 'SO2', 9, 'B'), (3, 'SO3', 7, 'A'), (4, 'SO1', 2, 'B')");
            reports = new SysReportService(session.KDContext);
        }

        private ReportServiceParameter Parameter(string filter = null)
        {
            // `CurrentIndex` 1 selects group B, the second of the keys A and B. The list report
            // then holds only SO2 and SO1, the B rows.
            return new MoveReportServiceParameter { Context = session.Context, FormId = "SAL_ORDER", Filter = filter, GroupKey = "Status", ColumnKey = "Number", ValueKey = "Qty", CurrentIndex = 1 };
        }

        private static IEnumerable<string> Column(DataTable table, string column)
        {
            // Each cell goes through `Convert.ToString`, so rows compare as strings whatever their
            // column type.
            return table.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column]));
        }

        [Fact]
        public void Builds_a_report_and_pages_through_its_rows()
        {
            IReportData data = reports.GetReportData(Parameter("Qty > 4"));

            // The filter Qty > 4 keeps SO1 (5), SO2 (9) and SO3 (7), which makes three rows.
            Assert.Equal(3, data.RowCount);
            // Rows 2 to 3, sorted by Qty ascending (SO1 5, SO3 7, SO2 9), are SO3 and SO2. The
            // range is 1-based and inclusive.
            Assert.Equal(new[] { "SO3", "SO2" }, Column(reports.GetData(data.TempTableName, 2, 3, "Qty"), "Number"));
            Assert.Equal(new[] { "SO1" }, Column(reports.GetData(data.TempTableName, 1, 1), "Number"));
        }

        [Fact]
        public void Groups_crosses_and_lists_the_report_by_its_fields()
        {
            ITreeReport tree = reports.GetTreeReportData(Parameter());
            IPivotGridReport cross = reports.GetCrossReportData(Parameter());
            IMoveReport list = reports.GetListAndReportData((MoveReportServiceParameter)Parameter());

            // Status A holds ids 1 and 3, and status B holds ids 2 and 4, so each node counts 2
            // rows.
            Assert.Equal(new[] { "A:2", "B:2" }, tree.Nodes.Select(n => n.Key + ":" + n.RowCount));
            Assert.Equal(new object[] { "A", "B" }, cross.RowHeaders);
            Assert.Equal(new object[] { "SO1", "SO2", "SO3" }, cross.ColumnHeaders);
            // A missing cell reads 0. Row A has SO1=5, no SO2 (0) and SO3=7. Row B has SO1=2,
            // SO2=9 and no SO3 (0).
            Assert.Equal(new[] { new[] { 5m, 0m, 7m }, new[] { 2m, 9m, 0m } }, cross.Values);
            Assert.Equal(new object[] { "A", "B" }, list.Keys);
            Assert.Equal(new[] { "SO2", "SO1" }, Column(reports.GetData(list.Report.TempTableName, 1, 9), "Number"));
        }

        [Fact]
        public void Exports_the_report_and_every_page_of_the_list()
        {
            IReportData export = reports.GetExportData(Parameter("Status = 'B'"));
            MoveRptAllPage pages = reports.ExportMoveRptAllPage((MoveReportServiceParameter)Parameter());

            // Status B leaves SO2 and SO1 in id order.
            Assert.Equal(new[] { "SO2", "SO1" }, Column(export.DataSource, "Number"));
            // There is one page per group key. A holds SO1 and SO3, and B holds SO2 and SO1.
            Assert.Equal(new[] { "SO1,SO3", "SO2,SO1" }, pages.Pages.Select(p => string.Join(",", Column(p.DataSource, "Number"))));
        }

        [Fact]
        public void Drops_a_temp_table_and_all_of_a_closed_instances()
        {
            // Both parameters share the same settings. `GetReportData` gives each its own temp
            // table and writes that table's name onto the parameter.
            ReportServiceParameter first = Parameter(), second = Parameter();
            reports.GetReportData(first);
            reports.GetReportData(second);

            reports.DropTempTable(first);
            // Reading from a dropped temp table throws, while the second report's table stays
            // readable.
            Assert.ThrowsAny<Exception>(() => reports.GetData(first.TempTableName, 1, 1));
            Assert.Single(reports.GetData(second.TempTableName, 1, 1).Rows);
            // Closing the instance also removes its temp table.
            reports.CloseReportInstance(second);
            Assert.ThrowsAny<Exception>(() => reports.GetData(second.TempTableName, 1, 1));
        }

        [Fact]
        public void Lists_runs_and_initialises_the_schedules_of_providers()
        {
            var schedules = new PaaSScheduleService(session.KDContext);
            // S1 runs `CountingExecutor`, S2 names a type that cannot be loaded, and S3 belongs to
            // another provider and has an empty executor type.
            session.Sql("CREATE TABLE T_RUNS (FNAME)", "INSERT INTO T_BAS_SCHEDULE (FID, FNAME, FPROVIDER, FEXECUTORTYPE) VALUES "
                + "('S1', 'count', 'P1', '" + typeof(CountingExecutor).AssemblyQualifiedName + "'), ('S2', 'broken', 'P1', 'No.Such.Executor'), ('S3', 'other', 'P2', '')");

            // Filtering by provider P1 lists only S1 and S2.
            IList<Schedule> listed = schedules.GetAllScheduleList(session.Context, new List<string> { "P1" });
            Assert.True(schedules.RunSchedule(session.Context, listed[0]));
            // `RunSchedule` still returns true for S2. Its failure is recorded in the schedule's
            // status, "Failed: ...", as the asserts check.
            Assert.True(schedules.RunSchedule(session.Context, listed[1]));
            // A null provider list returns all three schedules. S3 was never run, so its status
            // stays null.
            IList<Schedule> run = schedules.GetAllScheduleList(session.Context, null);
            // After `InitSchedule` every P1 schedule reads "Ready" again.
            Assert.True(schedules.InitSchedule(session.Context, new List<string> { "P1" }));

            Assert.Equal(new[] { "S1", "S2" }, listed.Select(s => s.Id));
            Assert.Equal(1L, session.Scalar("SELECT COUNT(*) FROM T_RUNS"));
            Assert.Equal("Completed", run[0].Status);
            Assert.StartsWith("Failed: ", run[1].Status);
            Assert.Null(run[2].Status);
            Assert.All(schedules.GetAllScheduleList(session.Context, new List<string> { "P1" }), s => Assert.Equal("Ready", s.Status));
            Assert.True(schedules.IsRemoteServerConnect());
        }

        [Fact]
        public void The_gateway_routes_a_key_of_a_publisher_and_calls_the_routed_service_in_either_mode()
        {
            string publisher = Guid.NewGuid().ToString("N");
            string config = typeof(KdConfigService).AssemblyQualifiedName;
            // Both routes name `KdConfigService` as the interface for a fresh publisher GUID. They
            // differ in key, URL and last column, and the test name calls these the two modes.
            Session.Management(string.Format("INSERT INTO T_BAS_SERVICEROUTE VALUES ('config', '{0}', '{1}', 'http://localhost:8090/config', 0), ('wcf', '{0}', '{1}', 'http://localhost:8090/wcf', 1)", publisher, config));
            var gateway = new ServiceGateway(session.KDContext);

            Assert.Equal(config, gateway.GetRouteItem("config", publisher).Interface);
            Assert.Equal("http://localhost:8090/wcf", gateway.GetServiceUri(session.Context, "wcf", publisher));
            // A publisher with no routes gives a null route item.
            Assert.Null(gateway.GetRouteItem("config", "another"));
            // `Result` holds the JSON text of the returned string, so it arrives with its quotes.
            Assert.Equal("\"999\"", gateway.AgentInvoke("config", "GetValue", publisher, "ManagementDBId").Result);
            Assert.Equal("\"999\"", gateway.AgentInvoke("wcf", "GetValue", publisher, "ManagementDBId").Result);
            // An unknown method is reported through `Successful`, not thrown.
            Assert.False(gateway.AgentInvoke("config", "NoSuchMethod", publisher).Successful);
        }
    }
}
