/*
 * Exercises the SQL script service on one session, seeding tables through that session and
 * checking the service's output. The service runs URL-encoded SQL, writes insert and update
 * scripts from filtered rows, and locks business objects per user. It also reads metadata from
 * another data centre, runs SQL, XML and metadata scripts, and serves stored procedures. Several
 * tests open a second `Session` to act as another data centre: a source of data or metadata, or a
 * copy that runs the generated script. Script runs report through a dictionary, with `RESULT` for
 * success and `FAULTMESSAGE` for the error text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceFacade.ServicesStub.Metadata;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class SQLScriptServiceTests
    {
        /// <summary>
        /// The argument differs on each construction, and the resulting session's context is what
        /// the service in the constructor works on.
        /// </summary>
        private readonly Session session = new Session("9" + new Random().Next(100000000));
        private readonly SQLScriptService service;

        public SQLScriptServiceTests()
        {
            service = new SQLScriptService(session.KDContext);
        }

        [Fact]
        public void Execute_takes_url_encoded_sql_and_ExecuteDataSet_reads_it_back()
        {
            // The SQL arrives URL-encoded and is decoded before it runs: %20 becomes a space and
            // %2B becomes '+', so 'A+B' is stored. The `@id` parameter is bound by name, and the
            // return value is the count of affected rows.
            int count = service.Execute("INSERT%20INTO%20T_SEC_ROLE%20(FROLEID,FNUMBER)%20VALUES%20(@id,'A%2BB')",
                new List<SqlParam> { new SqlParam("@id", KDDbType.String, "R1") });

            Assert.Equal(1, count);
            Assert.Equal("A+B", service.ExecuteDataSet("SELECT FNUMBER FROM T_SEC_ROLE WHERE FROLEID='R1'").Tables[0].Rows[0][0]);
        }

        [Fact]
        public void Insert_and_update_scripts_carry_the_filtered_rows()
        {
            session.Sql("INSERT INTO T_SEC_ROLE VALUES ('R1','O''Neil',1), ('R2','B',0), ('R3','C',0)");
            // "*" selects every column, yet the generated script lists only `FROLEID` and
            // `FNUMBER`. The `FISDEFAULT` column named here, in lower case, is left out.
            var noOut = new Dictionary<string, string> { { "fisdefault", "" } };

            // The filter drops R2. Ordering by `FNUMBER` descending puts 'O''Neil' before 'C', so
            // R1 comes before R3. Scripts are keyed by table name.
            string insert = service.GenInsertSQLScript("", "T_SEC_ROLE", OQLFilter.CreateHeadEntityFilter("FROLEID<>'R2'"), "FNUMBER", "DESC", "*", noOut)["T_SEC_ROLE"];
            // With the column list `FROLEID,FNUMBER`, the output puts `FROLEID` in the WHERE
            // clause and `FNUMBER` in the SET clause.
            string update = service.GenUpdateSQLScript("", "T_SEC_ROLE", OQLFilter.CreateHeadEntityFilter("FROLEID='R2'"), "", "", "FROLEID,FNUMBER", null)["T_SEC_ROLE"];

            Assert.Equal("INSERT INTO T_SEC_ROLE (FROLEID,FNUMBER) VALUES ('R1','O''Neil');" + Environment.NewLine
                + "INSERT INTO T_SEC_ROLE (FROLEID,FNUMBER) VALUES ('R3','C');" + Environment.NewLine, insert);
            Assert.Equal("UPDATE T_SEC_ROLE SET FNUMBER='B' WHERE FROLEID='R2';", update.Trim());
            var copy = new Session();
            // The insert script runs on a fresh session. The doubled quote reads back as O'Neil.
            copy.Sql(insert);
            Assert.Equal("O'Neil", copy.Scalar("SELECT FNUMBER FROM T_SEC_ROLE WHERE FROLEID='R1'"));
        }

        [Fact]
        public void A_business_object_is_checked_out_by_one_user_at_a_time()
        {
            // The object belongs to subsystem SAL, which the check-out queries match on.
            session.Sql("INSERT INTO T_META_OBJECTTYPE (FID, FSUBSYSID) VALUES ('SAL_ORDER','SAL')");

            Assert.Equal(true, service.CheckOutBusinessObject("SAL_ORDER", "ann")["Success"]);
            Dictionary<string, object> refused = service.CheckOutBusinessObject("SAL_ORDER", "bob");
            Assert.Equal(false, refused["Success"]);
            // A refused check-out names the user who holds the object.
            Assert.Equal("ann", refused["User"]);
            // The answer is 1 when the asking user holds the object, 2 when another user holds it,
            // and 0 when the subsystem does not match.
            Assert.Equal(1, service.IsBusinessObjectCheckedOut("SAL", "SAL_ORDER", "ann"));
            Assert.Equal(2, service.IsBusinessObjectCheckedOut("SAL", "SAL_ORDER", "bob"));
            Assert.Equal(0, service.IsBusinessObjectCheckedOut("PUR", "SAL_ORDER", "ann"));
            Assert.Equal(new Dictionary<string, int> { { "SAL_ORDER", 2 } }, service.GetAllCheckedOutBusinessObjects("SAL", "bob"));

            // Check-in takes only the object id and releases it whoever holds it.
            service.CheckInBusinessObject("SAL_ORDER");

            // After the check-in, a query with an empty subsystem lists nothing.
            Assert.Empty(service.GetAllCheckedOutBusinessObjects("", "ann"));
            Assert.Equal(true, service.CheckOutBusinessObject("SAL_ORDER", "bob")["Success"]);
        }

        [Fact]
        public void Business_object_metadata_also_of_another_data_centre()
        {
            // `Register` makes the second session a separate data centre. Its metadata rows are
            // read below through its `DBId`, not through this session.
            var other = new Session();
            other.Register();
            other.Sql("INSERT INTO T_META_OBJECTTYPE (FID, FKERNELXML) VALUES ('SAL_ORDER','<Form/>')",
                "INSERT INTO T_META_OBJECTTYPE_L VALUES ('SAL_ORDER',2052,'订单'), ('SAL_ORDER',1033,'Order')");

            // Asking for locale 1033 returns `FKERNELXML` and the name of that locale only, keyed
            // `FNAME_1033`.
            Dictionary<string, string> metadata = service.GetBusinessObjectMetaDataByDC(other.Context.DBId, "SAL_ORDER", 1033);

            Assert.Equal("<Form/>", metadata["FKERNELXML"]);
            Assert.Equal("Order", metadata["FNAME_1033"]);
            Assert.False(metadata.ContainsKey("FNAME_2052"));
            // This session's own data centre holds no `SAL_ORDER` metadata, so the dictionary is
            // empty.
            Assert.Empty(service.GetBusinessObjectMetaData("SAL_ORDER", 2052));
        }

        [Fact]
        public void Sql_scripts_run_in_batches_and_report_their_faults()
        {
            string file = Path.GetTempFileName();
            // The file holds two batches separated by a GO line.
            File.WriteAllText(file, "INSERT INTO T_SEC_ROLE (FROLEID) VALUES ('R2');\nGO\nINSERT INTO T_SEC_ROLE (FROLEID) VALUES ('R3');");

            // A lowercase "go" line also splits batches. The UPDATE runs after R1's insert, so R1
            // gets `FNUMBER` N.
            Dictionary<string, object> ide = service.ParseAndRunSqlScriptIDE("a.sql", "", false, true, "INSERT INTO T_SEC_ROLE (FROLEID) VALUES ('R1')\ngo\nUPDATE T_SEC_ROLE SET FNUMBER='N'");
            // The check query counts one row (R1), and the file's batches insert R2 and R3.
            Dictionary<string, object> data = service.ParseAndRunSQLDataScript("b.sql", file, "SELECT COUNT(*) FROM T_SEC_ROLE", false, false);
            // The second batch fails on a missing table. R4 is absent from the final list, so the
            // first batch's insert does not persist either.
            Dictionary<string, object> failed = service.ParseAndRunSqlScriptIDE("c.sql", "", false, true, "INSERT INTO T_SEC_ROLE (FROLEID) VALUES ('R4')\nGO\nINSERT INTO T_NONE VALUES (1)");
            // The check query counts zero rows, the result is false, and the DELETE never runs: R1
            // to R3 remain at the end.
            Dictionary<string, object> refused = service.ParseAndRunSqlScriptIDE("d.sql", "SELECT COUNT(*) FROM T_SEC_ROLE WHERE FROLEID='R9'", false, true, "DELETE FROM T_SEC_ROLE");
            // The ".sql" extension picks the handling. The update sets `FISDEFAULT`=1 on every
            // row, so the final query lists all rows left.
            Dictionary<string, object> generic = service.DoParseAndRunScript(".sql", "UPDATE T_SEC_ROLE SET FISDEFAULT=1", "x.sql");

            Assert.Equal(new object[] { true, "" }, new[] { ide["RESULT"], ide["FAULTMESSAGE"] });
            Assert.Equal(true, data["RESULT"]);
            Assert.Equal(false, failed["RESULT"]);
            Assert.Contains("T_NONE", (string)failed["FAULTMESSAGE"]);
            Assert.Equal(false, refused["RESULT"]);
            Assert.Equal(true, generic["RESULT"]);
            Assert.Equal("R1,R2,R3", string.Join(",", service.ExecuteDataSet("SELECT FROLEID FROM T_SEC_ROLE WHERE FISDEFAULT=1 ORDER BY 1").Tables[0].Rows.Cast<DataRow>().Select(r => r[0])));
            Assert.Equal("N", session.Scalar("SELECT FNUMBER FROM T_SEC_ROLE WHERE FROLEID='R1'"));
        }

        [Fact]
        public void An_xml_data_script_loads_the_rows_another_data_centre_exported()
        {
            var source = new Session();
            source.Sql("INSERT INTO T_SEC_ROLE VALUES ('R1','A',1), ('R2','B',0)");
            string file = Path.GetTempFileName();
            // The source exports only its `FISDEFAULT`=0 rows, which means R2 alone.
            File.WriteAllText(file, new SQLScriptService(source.KDContext).GetBusinessDataXMLScript("T_SEC_ROLE", "FISDEFAULT=0"));

            Dictionary<string, object> result = service.ParseAndRunXMLDataScript("roles.xml", file);

            Assert.Equal(true, result["RESULT"]);
            // This session held no roles before, so only R2:B is present after the load.
            Assert.Equal("R2:B", session.Scalar("SELECT GROUP_CONCAT(FROLEID || ':' || FNUMBER) FROM T_SEC_ROLE"));
        }

        [Fact]
        public void Metadata_scripts_are_kept_and_tables_altered_from_them()
        {
            string file = Path.Combine(Path.GetTempPath(), "SAL_ORDER.dym");
            // The nested Entity describes the entry table `T_SAL_ORDERENTRY` inside the order.
            File.WriteAllText(file, "<Form><Entity TableName=\"T_SAL_ORDER\"><Field FieldName=\"FBILLNO\"/><Entity TableName=\"T_SAL_ORDERENTRY\"><Field FieldName=\"FQTY\"/></Entity></Entity></Form>");

            Assert.Equal(true, service.DoParseAndRunMetaDataScript(".dym", file)["RESULT"]);
            // `AlterTableByMetas` builds the tables for `SAL_ORDER` from the stored script.
            Assert.True(service.AlterTableByMetas(new List<string> { "SAL_ORDER" }));
            // The second script adds `FDATE` and the primary key `FID`. Altering again brings the
            // existing table in line.
            Assert.Equal(true, service.DoParseAndRunScriptByPackageId(".dym", "<Form><Entity TableName=\"T_SAL_ORDER\" PrimaryKey=\"FID\"><Field FieldName=\"FBILLNO\"/><Field FieldName=\"FDATE\"/></Entity></Form>", "PKG1", "SAL_ORDER.dym")["RESULT"]);
            Assert.True(service.AlterTableByMetas(new List<string> { "SAL_ORDER" }));

            // Both inserts work only if `FDATE`, `FID` and `FQTY` now exist.
            session.Sql("INSERT INTO T_SAL_ORDER (FID, FBILLNO, FDATE) VALUES (1, 'SO1', '2026-12-13')", "INSERT INTO T_SAL_ORDERENTRY (FQTY) VALUES (2)");
            Assert.Equal("SO1", session.Scalar("SELECT FBILLNO FROM T_SAL_ORDER"));
            // An object with no metadata makes the alteration return false.
            Assert.False(service.AlterTableByMetas(new List<string> { "NONE" }));

            // a new form with an entry: its tables get their key columns, and its records save and load through them
            FormMetadata form = Forms.Make("PR", "T_PR", "Number:FBILLNO");
            // The entry hangs under `FBillHead` through the foreign key `FID`. `EntryProperty`
            // "Lines" is the property name that the saved record's rows use at the Save call.
            form.BusinessInfo.Entities.Add(new Entity { Key = "FLines", TableName = "T_PRLINE", PrimaryKey = "FLINEID", ParentKey = "FBillHead", ForeignKey = "FID", EntryProperty = "Lines",
                Fields = { new Field { Key = "Item", FieldName = "FITEM" } } });
            new MetadataService(session.KDContext).Save(form);
            // The dynamic object type goes as JSON, so both calls can describe the record.
            JObject type = JObject.FromObject(form.BusinessInfo.GetDynamicObjectType());

            Assert.True((bool)session.Call("Metadata.SQLScriptService.AlterTableByMetas", new List<string> { "PR" }));
            JToken saved = session.Call("BusinessData.BusinessDataService.Save", new JObject { ["DynamicObjectType"] = type, ["Number"] = "PR1", ["Lines"] = new JArray(new JObject { ["Item"] = "Pen" }) });
            // The record is loaded back by the `Id` that Save returned.
            JToken loaded = session.Call("BusinessData.BusinessDataService.Load", (string)saved["Id"], type);

            Assert.Equal("PR1", (string)loaded["Number"]);
            Assert.Equal("Pen", (string)loaded["Lines"].Single()["Item"]);
        }

        [Fact]
        public void The_metadata_management_flag_of_this_data_centre()
        {
            // The flag stays false until the data centre is registered with `FMETADATAMANAGE`=1.
            Assert.False(service.IsEnableMetaDataManagement());

            session.Register("FMETADATAMANAGE", "1");

            Assert.True(service.IsEnableMetaDataManagement());
        }

        [Fact]
        public void A_menu_script_of_business_objects()
        {
            // Only D1 has a localized name row. D2 belongs to `PUR_ORDER`.
            session.Sql("INSERT INTO T_META_CONSOLEDETAIL VALUES ('D1','S1','SAL_ORDER'), ('D2','S1','PUR_ORDER')", "INSERT INTO T_META_CONSOLEDETAIL_L VALUES ('D1',2052,'订单')");

            Dictionary<string, string> scripts = service.CreateMenuScriptByBO(session.Context, new List<string> { "SAL_ORDER" });

            // The script for `SAL_ORDER` holds D1's detail row and its localized row, and leaves
            // out D2.
            Assert.Equal("INSERT INTO T_META_CONSOLEDETAIL (FDETAILFUNCID,FSUBFUNCID,FOBJECTID) VALUES ('D1','S1','SAL_ORDER');" + Environment.NewLine
                + "INSERT INTO T_META_CONSOLEDETAIL_L (FDETAILFUNCID,FLOCALEID,FNAME) VALUES ('D1',2052,'订单');" + Environment.NewLine, scripts["SAL_ORDER"]);
        }

        [Fact]
        public void Data_from_a_stored_procedure()
        {
            // The procedure is stored as a SELECT that takes `@preset`.
            session.Sql("INSERT INTO T_SEC_ROLE VALUES ('R1','A',1), ('R2','B',0)",
                "INSERT INTO T_BAS_STOREDPROC VALUES ('P_ROLES', 'SELECT FROLEID FROM T_SEC_ROLE WHERE FISDEFAULT=@preset')");

            // The command arrives URL-encoded. `@preset` 0 matches only R2.
            DataTable roles = service.GetDataFromStoredProc(default(DatabaseType), "EXEC%20P_ROLES", new List<SqlParam> { new SqlParam("@preset", KDDbType.String, 0) });

            Assert.Equal("R2", roles.Rows.Cast<DataRow>().Single()[0]);
            // An unknown procedure throws `InvalidOperationException`.
            Assert.Throws<InvalidOperationException>(() => service.GetDataFromStoredProc(default(DatabaseType), "P_NONE", null));
        }
    }
}
