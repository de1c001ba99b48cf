/*
 * Exercises the report service against a session database. xUnit builds a new instance for each
 * test, so each test gets a fresh logged-in session, the sales order form metadata saved, and
 * three orders with entries seeded. The tests drive the service either directly or through
 * session.Call, which carries arguments and results as JSON. Report rows go in as DataSets built
 * by Reports, and results are compared as comma-joined column values from Values. The tests cover
 * saving, listing, reading and deleting reports, loading bill and schema data for a form, and list
 * data with a filter and order. They also cover translating KSQL into several target types, and
 * the null or false answers given once the service has no context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class DevReportServiceTests
    {
        /// <summary>
        /// Logged in as user 7, so the service works in a user context; the constructor's seeding
        /// and each test run against this session's database.
        /// </summary>
        private readonly Session session = new Session().LogIn(7, "ann");
        private readonly DevReportService service;
        private readonly FormMetadata form;

        public DevReportServiceTests()
        {
            // The form is saved first, so the tests can read its BusinessInfo and the service can
            // find SAL_ORDER by id.
            form = SalesOrder.Save(session);
            service = new DevReportService(session.KDContext);
            // Seeds orders 1 to 3 with quantities 5, 9 and 7; entries 10 and 11 belong to order 1,
            // entry 12 to order 2, and order 3 has none. The bill-data and list tests depend on
            // these exact values.
            session.Sql("INSERT INTO T_SAL_ORDER VALUES (1, 'SO1', 5, 'A'), (2, 'SO2', 9, 'B'), (3, 'SO3', 7, 'C')",
                "INSERT INTO T_SAL_ORDERENTRY VALUES (10, 1, 'Bolt'), (11, 1, 'Nut'), (12, 2, 'Gear')");
        }

        /// <summary>Report rows as the designer sends them: the columns named, then a row of values each.</summary>
        private static DataSet Reports(string columns, params object[][] rows)
        {
            // Every column is typed object, so a cell can hold a string, a number, a byte array or
            // null, as the tests pass them.
            var table = new DataTable();
            // Names are split on commas without trimming, so the column list must carry no spaces.
            foreach (string column in columns.Split(',')) table.Columns.Add(column, typeof(object));
            // Values match columns by position; a row with more values than columns makes Rows.Add
            // throw.
            foreach (object[] row in rows) table.Rows.Add(row);
            var set = new DataSet();
            set.Tables.Add(table);
            return set;
        }

        /// <summary>
        /// Joins one column's values across all rows with commas, with null or DBNull as an empty
        /// string, so an ordered id list compares as one string such as "R2,R3".
        /// </summary>
        private static string Values(DataTable table, string column)
        {
            return string.Join(",", table.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])));
        }

        /// <summary>
        /// The full report column set, in the order the tests' row arrays list their values;
        /// FFILEDATA holds the file bytes.
        /// </summary>
        private const string Columns = "FID,FNAME,FSUBSYSID,FREPORTTYPE,FBILLFORMID,FFILEDATA";

        [Fact]
        public void A_saved_report_reads_back_with_its_file_and_lists_by_subsystem_and_type_without_it()
        {
            // Sent as JSON, the file travels as base64: "AQID" carries the bytes 1, 2, 3 that the
            // later direct read returns as a byte array.
            var sent = new JObject { ["Table1"] = new JArray(new JObject { ["FID"] = "R1", ["FNAME"] = "Order", ["FSUBSYSID"] = "S1", ["FREPORTTYPE"] = 0, ["FBILLFORMID"] = "SAL_ORDER", ["FFILEDATA"] = "AQID" }) };
            Assert.True((bool)session.Call("DevReportService.SaveReport", sent));
            // A direct save takes several rows at once; both rows have type 1, R3 is in another
            // subsystem and has a null file.
            Assert.True(service.SaveReport(Reports(Columns, new object[] { "R2", "Orders", "S1", 1, "SAL_ORDER", new byte[] { 3 } }, new object[] { "R3", "Other", "S2", 1, "PUR_ORDER", null })));

            // Read through JSON, the detail is a DataSet whose table is named Table, with the file
            // again as base64.
            JToken read = session.Call("DevReportService.GetReportDetail", "R1");
            Assert.Equal("AQID", (string)read["Table"]["Rows"][0]["FFILEDATA"]);
            // Saving the read result back unchanged must succeed, so the detail shape is accepted
            // as SaveReport input.
            Assert.True((bool)session.Call("DevReportService.SaveReport", read));
            Assert.Equal(new byte[] { 1, 2, 3 }, service.GetReportDetail("R1").Tables[0].Rows[0]["FFILEDATA"]);
            // Filters by any of the given subsystems and by type; R1, saved with type 0, is left
            // out, while R2 in S1 and R3 in S2 come back.
            DataTable lists = service.GetReports(new[] { "S1", "S2" }, BOSEnums.Enu_DevReportType.List).Tables[0];
            Assert.Equal("R2,R3", Values(lists, "FID"));
            // Lists leave out the file column that the detail read includes.
            Assert.False(lists.Columns.Contains("FFILEDATA"));
            // No subsystems gives an empty table, neither null nor every report.
            Assert.Empty(service.GetReports(new string[0], BOSEnums.Enu_DevReportType.List).Tables[0].Rows);
        }

        [Fact]
        public void A_save_updates_a_report_by_its_id_gives_a_new_one_an_id_and_skips_unknown_columns()
        {
            // R1 exists first, so the next save updates it.
            service.SaveReport(Reports(Columns, new object[] { "R1", "Order", "S1", 0, "SAL_ORDER", null }));

            // FCOLOUR is not a report column and is skipped. The R1 row changes only the name,
            // while the row with a null id is inserted under a generated id.
            Assert.True(service.SaveReport(Reports("FID,FNAME,FCOLOUR", new object[] { "R1", "Renamed", "red" }, new object[] { null, "New", "blue" })));
            // A set with columns but no rows saves nothing and answers false.
            Assert.False(service.SaveReport(Reports(Columns)));

            // Reads the table directly so that stored values are checked; ordering by FID puts the
            // generated id "1" before "R1".
            DataTable saved = Kingdee.BOS.ServiceHelper.DBServiceHelper.ExecuteDataSet(session.Context, "SELECT FID, FNAME, FSUBSYSID FROM T_BAS_DEVREPORT ORDER BY FID").Tables[0];
            // R1 keeps subsystem S1 though the update set had no such column, so columns absent
            // from the set are left as they were; the new row has an empty subsystem.
            Assert.Equal("1:New:,R1:Renamed:S1", string.Join(",", saved.Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1] + ":" + r[2])));
        }

        [Fact]
        public void A_deleted_report_is_gone_and_a_second_delete_finds_nothing()
        {
            service.SaveReport(Reports(Columns, new object[] { "R1", "Order", "S1", 0, "SAL_ORDER", null }));

            // The first delete removes the row and answers true; the second finds nothing and
            // answers false.
            Assert.True(service.DeleteReport("R1"));
            Assert.False(service.DeleteReport("R1"));
            // Detail of a missing report is an empty table, not null.
            Assert.Empty(service.GetReportDetail("R1").Tables[0].Rows);
        }

        [Fact]
        public void A_bill_forms_report_is_the_one_saved_last()
        {
            service.SaveReport(Reports(Columns, new object[] { "R1", "Order", "S1", 0, "SAL_ORDER", null }));
            service.SaveReport(Reports(Columns, new object[] { "R2", "Order 2", "S1", 0, "SAL_ORDER", null }));
            // Two reports name the same bill form, and the lookup answers the one saved most
            // recently.
            Assert.Equal("R2", service.GetReportIdByBillFormId("SAL_ORDER"));

            // Resaving R1 with only its name makes it the latest; its FBILLFORMID is kept, so the
            // lookup now answers R1.
            service.SaveReport(Reports("FID,FNAME", new object[] { "R1", "Order again" }));
            Assert.Equal("R1", service.GetReportIdByBillFormId("SAL_ORDER"));
            // A form with no report gives null.
            Assert.Null(service.GetReportIdByBillFormId("PUR_ORDER"));
        }

        [Fact]
        public void A_business_objects_data_has_its_head_and_entry_rows()
        {
            // Loads order 1 as a DataSet with one table per entity, named by entity key.
            DataSet data = service.GetBusinessObjectData(form.BusinessInfo, 1);

            Assert.Equal("SO1", Values(data.Tables["FBillHead"], "Number"));
            // Only order 1's two entries appear, each with ParentId set to the head id.
            Assert.Equal("Bolt,Nut", Values(data.Tables["FEntity"], "Material"));
            Assert.Equal("1,1", Values(data.Tables["FEntity"], "ParentId"));
        }

        [Fact]
        public void Bill_data_holds_the_bills_of_a_form_with_their_entries_under_them()
        {
            // Asks for orders 3 and 2 in that order, along with a report id.
            DataSet data = service.GetBillData("SAL_ORDER", "R1", new object[] { 3, 2 });

            // Heads come back in id order, 2 then 3, not in the requested order.
            Assert.Equal("2,3", Values(data.Tables["FBillHead"], "Id"));
            // Order 3 has no entries and order 2 has one, so the entry table holds only Gear, with
            // parent 2.
            Assert.Equal("Gear:2", string.Join(",", data.Tables["FEntity"].Rows.Cast<DataRow>().Select(r => r["Material"] + ":" + r["ParentId"])));
        }

        [Fact]
        public void A_forms_schema_is_an_empty_table_an_entity_and_the_entity_of_each_field()
        {
            // The JSON result is a pair: Item1 a DataSet with one empty table per entity, and
            // Item2 a map from field key to the key of the entity holding the field.
            JToken schema = session.Call("DevReportService.GetSchemaData", "SAL_ORDER");

            Assert.Equal(new[] { "Id", "Number", "Qty", "Status" }, ((JObject)schema["Item1"]["FBillHead"]["Columns"]).Properties().Select(c => c.Name));
            Assert.Equal(new[] { "Id", "ParentId", "Material" }, ((JObject)schema["Item1"]["FEntity"]["Columns"]).Properties().Select(c => c.Name));
            Assert.All(schema["Item1"].Values(), t => Assert.Empty(t["Rows"]));
            Assert.Equal("FBillHead,FBillHead,FBillHead,FEntity", string.Join(",", new[] { "Number", "Qty", "Status", "Material" }.Select(k => schema["Item2"][k])));
        }

        [Fact]
        public void A_list_reports_columns_filter_and_order_are_by_field_keys()
        {
            // Columns are picked by field key, the order is Qty and the filter Qty > 5, which
            // drops SO1 (5) and keeps SO2 (9) and SO3 (7).
            DataTable rows = service.GetListReportData("SAL_ORDER", new List<ColumnField> { new ColumnField { Key = "Number" }, new ColumnField { Key = "Qty" } },
                "Qty", "Qty > 5").Tables[0];

            Assert.Equal(new[] { "Number", "Qty" }, rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Ascending Qty puts SO3 (7) before SO2 (9).
            Assert.Equal("SO3,SO2", Values(rows, "Number"));
            // An empty column list, with no order or filter, returns all four head columns: Id,
            // Number, Qty and Status.
            Assert.Equal(4, service.GetListReportData("SAL_ORDER", new List<ColumnField>(), null, null).Tables[0].Columns.Count);
        }

        [Fact]
        public void The_select_ref_map_lists_the_fields_that_refer_to_other_forms_by_entity()
        {
            // Makes the entry entity's first field, Material, a lookup to BD_MATERIAL, and saves
            // the form again so that the service sees the change.
            form.BusinessInfo.Entities[1].Fields[0].LookupObject = "BD_MATERIAL";
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(form);

            var map = service.GetSelectRefFieldsMap("SAL_ORDER");

            // Every entity has a key in the map, with an empty list where no field refers to
            // another form.
            Assert.Empty(map["FBillHead"]);
            Assert.Equal(new[] { "Material:BD_MATERIAL" }, map["FEntity"].Select(f => f.Key + ":" + f.RefFormId));
        }

        [Fact]
        public void KSQL_is_translated_for_each_target_type_a_line_each()
        {
            // Each requested type gives one line, joined with newlines in request order. Type 0
            // leaves the statement as written, type 1 wraps it in a ROWNUM filter with NVL and
            // SYSDATE, and type 2 appends LIMIT with COALESCE and CURRENT_TIMESTAMP.
            string sql = service.TranslateKSQL("SELECT TOP 5 FNAME, ISNULL(FQTY, 0) FROM T WHERE FDATE < GETDATE()", new[] { 0, 1, 2 });

            Assert.Equal(new[]
            {
                "SELECT TOP 5 FNAME, ISNULL(FQTY, 0) FROM T WHERE FDATE < GETDATE()",
                "SELECT * FROM (SELECT FNAME, NVL(FQTY, 0) FROM T WHERE FDATE < SYSDATE) WHERE ROWNUM <= 5",
                "SELECT FNAME, COALESCE(FQTY, 0) FROM T WHERE FDATE < CURRENT_TIMESTAMP LIMIT 5"
            }, sql.Split('\n'));
        }

        [Fact]
        public void KSQL_keeps_quoted_text_and_statements_without_top_and_refuses_an_unknown_type()
        {
            // Function names match in any case, even with spaces before the parentheses; text in
            // single quotes, including a doubled quote, is left alone.
            Assert.Equal("select COALESCE(a, 'ISNULL(x) GETDATE()') from t where b = 'it''s' or c < CURRENT_TIMESTAMP",
                service.TranslateKSQL("select isnull(a, 'ISNULL(x) GETDATE()') from t where b = 'it''s' or c < getdate ( )", new[] { 2 }));
            // A trailing semicolon is dropped before the statement is wrapped.
            Assert.Equal("SELECT * FROM (select a from t) WHERE ROWNUM <= 3", service.TranslateKSQL("select top 3 a from t;", new[] { 1 }));
            // No target types gives an empty string.
            Assert.Equal("", service.TranslateKSQL("SELECT 1", new int[0]));
            // Type 3 is unknown and throws, even when a valid type comes before it.
            Assert.Throws<KDException>(() => service.TranslateKSQL("SELECT 1", new[] { 0, 3 }));
        }

        [Fact]
        public void The_servers_installed_fonts_come_back_as_names()
        {
            string[] fonts = service.GetServerInstalledFonts();

            // Installed fonts depend on the machine, so only the shape is checked: a non-null
            // array of non-empty names.
            Assert.NotNull(fonts);
            Assert.All(fonts, name => Assert.False(string.IsNullOrEmpty(name)));
        }

        [Fact]
        public void Without_a_context_every_call_answers_null_or_false()
        {
            // Clearing the context makes each method below answer its failure value instead of
            // throwing.
            session.Service.AppContext = null;

            Assert.Null(service.GetReportDetail("R1"));
            Assert.Null(service.GetReports(new[] { "S1" }, BOSEnums.Enu_DevReportType.Bill));
            Assert.False(service.SaveReport(Reports(Columns, new object[] { "R1", "Order", "S1", 0, "SAL_ORDER", null })));
            Assert.False(service.DeleteReport("R1"));
            Assert.Null(service.GetBusinessObjectData(form.BusinessInfo, 1));
            Assert.Null(service.GetSchemaData("SAL_ORDER"));
            Assert.Null(service.GetBillData("SAL_ORDER", "R1", new object[] { 1 }));
            Assert.Null(service.GetReportIdByBillFormId("SAL_ORDER"));
            // Even the translation, which touches no table, answers null without a context.
            Assert.Null(service.TranslateKSQL("SELECT 1", new[] { 0 }));
            Assert.Null(service.GetSelectRefFieldsMap("SAL_ORDER"));
            Assert.Null(service.GetListReportData("SAL_ORDER", new List<ColumnField>(), null, null));
        }
    }
}
