/*
 * Tests data migration on the same sales order form, seeded with SO1 (Qty 5, Status A) and SO2
 * (Qty 9, Status B), passing the session context into each call. Records are loaded by each kind
 * of key, paged into a temporary table and imported into a copy form. Others are created from a
 * template with defaults, or built from a data set and checked before import. System parameters
 * are saved per organisation and print settings per user. Several steps go by method name through
 * session.Call, so records and results travel between calls as JSON.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.InputOutput;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.InputOutput;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Kingdee.BOS.ServiceFacade.ServicesStub.DataMigration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Data migration, import and export, and system and user parameters.</summary>
    public class DataMigrationServiceTests
    {
        /// <summary>
        /// Logged in as user 7, the id under which the print setting test finds its rows.
        /// </summary>
        private readonly Session session = new Session().LogIn(7, "ann");
        private readonly DataMigrationService service;
        private readonly FormMetadata form;
        private readonly DynamicObjectType type;
        private readonly Context ctx;

        /// <summary>
        /// Only two orders are seeded, so key 3 is still free when the template test saves SO3.
        /// </summary>
        public DataMigrationServiceTests()
        {
            service = new DataMigrationService(session.KDContext);
            form = SalesOrder.Save(session);
            type = form.BusinessInfo.GetDynamicObjectType();
            ctx = session.Context;
            session.Sql("INSERT INTO T_SAL_ORDER VALUES (1, 'SO1', 5, 'A'), (2, 'SO2', 9, 'B')");
        }

        [Fact]
        public void Form_metadata_records_by_each_kind_of_key_and_a_raw_query()
        {
            session.Sql("INSERT INTO T_BAS_ASSISTANTDATA (FID, FNUMBER) VALUES ('A1', 'COLOUR')", "INSERT INTO T_BAS_ASSISTANTDATAENTRY (FENTRYID, FID, FSEQ) VALUES ('E1', 'A1', 3), ('E2', 'A1', 8)");

            Assert.Equal("T_SAL_ORDER", service.GetFormMetadata(ctx, "SAL_ORDER").BusinessInfo.GetEntity("FBillHead").TableName);
            // Each load variant takes the key as a different type, and all four find the seeded
            // rows by the same ids.
            Assert.Equal(new object[] { "SO1", "SO2", "SO1", "SO2" }, new[] { service.LoadByInt32(ctx, 1, type), service.LoadByInt64(ctx, 2L, type), service.LoadByString(ctx, "1", type), service.Load(ctx, 2, type) }.Select(r => r["Number"]));
            // A key with no row gives null.
            Assert.Null(service.Load(ctx, 9, type));
            Assert.Equal("SO2", service.LoadEntityList(ctx, type, new QueryBuilderParemeter { Filter = "Status = 'B'" }).Single()["Number"]);
            // The raw query binds @no from the dictionary, and the first cell of the first table
            // is the Qty 9 of SO2.
            Assert.Equal(9L, service.LoadDataSet(ctx, "SELECT FQTY FROM T_SAL_ORDER WHERE FBILLNO=@no", new Dictionary<string, object> { { "@no", "SO2" } }).Tables[0].Rows[0][0]);
            // COLOUR has entry rows with FSEQ 3 and 8, so the highest is 8; a number with no rows
            // gives 0.
            Assert.Equal(8, service.GetMaxASSISTANTDATASeq(ctx, "COLOUR"));
            Assert.Equal(0, service.GetMaxASSISTANTDATASeq(ctx, "SIZE"));
        }

        [Fact]
        public void A_page_of_records_goes_through_a_temporary_table_into_another_form()
        {
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(Forms.Make("SAL_ORDER_COPY", "T_SAL_ORDER_COPY", "Number:FBILLNO", "Qty:FQTY", "Status:FSTATUS"));
            session.Sql("CREATE TABLE T_SAL_ORDER_COPY (FID INTEGER PRIMARY KEY, FBILLNO, FQTY, FSTATUS)");
            // An empty query parameter loads every record of the form as JSON.
            JToken records = session.Call("DataMigration.DataMigrationService.LoadEntityList", ctx, type, new QueryBuilderParemeter());

            // The name of the temporary table is read from the first entity of the returned
            // metadata; with the arguments 2 and 1, only SO2 ends up imported.
            JToken temporary = session.Call("DataMigration.DataMigrationService.BuildTempTable", ctx, records, form, 2, 1);
            string table = (string)temporary["BusinessInfo"]["Entities"][0]["TableName"];
            // The import copies the rows of the temporary table into the table of SAL_ORDER_COPY
            // and reports a message with the row count.
            DataMigrationOperationResult result = service.ImportDataFromTempTable(ctx, new ImportDataFromTempTableEventArg { FormId = "SAL_ORDER_COPY", TempTableName = table });
            // Clearing drops the temporary table, which the last assertion checks.
            service.ClearDataMigrationTempTable(ctx);

            Assert.Equal("1 rows imported.", result.OperateResult.Single().Message);
            Assert.Equal("SO2", session.Scalar("SELECT GROUP_CONCAT(FBILLNO) FROM T_SAL_ORDER_COPY"));
            Assert.False(Kingdee.BOS.ServiceHelper.DBServiceHelper.IsExistTable(ctx, table));
        }

        [Fact]
        public void Template_defaults_saving_deleting_and_bill_types()
        {
            // A default of A is set on the third field (Status), and the form is saved again so
            // that the template can pick it up.
            form.BusinessInfo.Entities[0].Fields[2].DefaultValue = "A";
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(form);
            session.Sql("INSERT INTO T_BAS_BILLTYPE VALUES ('B1', 'SAL_ORDER', 'XSDD01', 'Standard', 'P1'), ('B2', 'SAL_ORDER', 'XSDD02', 'Return', 'P2'), ('B3', 'PUR_ORDER', 'CGDD01', 'Standard', 'P1')");

            // The template comes with its defaults filled in, so only Number is set before saving,
            // and Status lands as A.
            JToken record = session.Call("DataMigration.DataMigrationService.LoadTemplateWithDefault", ctx, "SAL_ORDER");
            record["Number"] = "SO3";
            session.Call("DataMigration.DataMigrationService.Save", ctx, new[] { record });

            Assert.Equal("A", session.Scalar("SELECT FSTATUS FROM T_SAL_ORDER WHERE FBILLNO='SO3'"));
            // Delete by record type removes orders 1 and 3 and leaves SO2.
            Assert.True(service.Delete(ctx, new object[] { 1, 3 }, type));
            Assert.Equal("SO2", session.Scalar("SELECT GROUP_CONCAT(FBILLNO) FROM T_SAL_ORDER"));
            // Bill types are filtered by form id, so B3 of PUR_ORDER never shows. They can then be
            // narrowed by a column name and value, or by the last argument matching the fifth
            // inserted value.
            Assert.Equal(new[] { "B1", "B2" }, service.GetBillTypeInfos(ctx, "SAL_ORDER", "", "", "").Select(b => b.Id));
            Assert.Equal(new[] { "B2" }, service.GetBillTypeInfos(ctx, "SAL_ORDER", "FNAME", "Return", "").Select(b => b.Id));
            Assert.Equal(new[] { "B1" }, service.GetBillTypeInfos(ctx, "SAL_ORDER", "", "", "P1").Select(b => b.Id));
        }

        [Fact]
        public void System_parameters_are_saved_and_loaded_per_organisation()
        {
            FormMetadata parameters = Forms.Make("SAL_PARAM", "T_SAL_PARAM", "Credit:FCREDIT", "Days:FDAYS");
            // Loading org 100 before any save returns this field default, 30, for Days.
            parameters.BusinessInfo.Entities[0].Fields[1].DefaultValue = "30";
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(parameters);
            JToken values = session.Call("DataMigration.DataMigrationService.LoadSystemParamter", ctx, 100, 0, "SAL_PARAM");
            values["Credit"] = "Strict";

            Assert.Equal("30", (string)values["Days"]);
            // After saving for org 100, loading org 200 shows that values are kept per
            // organisation, because org 200 has no Credit.
            Assert.True((bool)session.Call("DataMigration.DataMigrationService.SaveSystemParamter", ctx, parameters.BusinessInfo, values, 100, 0, true)["IsSuccess"]);
            Assert.Equal("Strict", service.LoadSystemParamter(ctx, 100, 0, "SAL_PARAM")["Credit"]);
            Assert.Null(service.LoadSystemParamter(ctx, 200, 0, "SAL_PARAM")["Credit"]);

            var parameterService = new ParameterService(session.KDContext);
            // ParameterService reads the same store: org 100 gets Strict, org 200 still gets the
            // default 30, and a single value can be read by its key.
            Assert.Equal("Strict", parameterService.LoadSysParameter(100, 0, "SAL_PARAM")["Credit"]);
            Assert.Equal("30", parameterService.LoadSysParameterWithCtx(ctx, 200, 0, "SAL_PARAM")["Days"]);
            Assert.Equal("Strict", parameterService.GetSysParamter(ctx, 100, 0, "SAL_PARAM", "Credit"));
        }

        [Fact]
        public void Print_settings_are_the_users_and_the_ysc_link_comes_from_the_settings()
        {
            var parameterService = new ParameterService(session.KDContext);

            // Saving the print setting twice keeps one row per key, so the second value replaces
            // the first; the rows are stored for the logged-in user and the form.
            parameterService.SavePrintSetting("SAL_ORDER", "<printer/>");
            parameterService.SavePrintPageSetting("SAL_ORDER", "<a4/>");
            parameterService.SavePrintSetting("SAL_ORDER", "<printer2/>");

            Assert.Equal("PrintPageSetting:<a4/>,PrintSetting:<printer2/>", session.Scalar("SELECT GROUP_CONCAT(FKEY || ':' || FVALUE) FROM (SELECT * FROM T_BAS_USERPARAMETER WHERE FUSERID=7 AND FFORMID='SAL_ORDER' ORDER BY FKEY)"));
            Assert.Equal("http://localhost:8090/ysc", parameterService.GetYSCDefaultLink());
        }

        [Fact]
        public void A_data_set_is_checked_built_into_records_and_imported()
        {
            // Number is made required only on the in-memory form, which the following calls
            // receive through its BusinessInfo.
            form.BusinessInfo.Entities[0].Fields[0].MustInput = true;
            JToken data = session.Call("DataMigration.DataMigrationService.GetImportTemplateData", ctx, form.BusinessInfo);
            // Two rows go into the FBillHead table of the template, and the second one lacks the
            // required Number.
            data["FBillHead"]["Rows"] = new JArray(new JObject { ["Number"] = "SO7", ["Qty"] = 7, ["Status"] = "A" }, new JObject { ["Qty"] = 8, ["Status"] = "A" });
            JObject result = Session.Typed(new ImportDataOperationResult());
            // A data set whose table and column match nothing on the form.
            var wrong = new JObject { ["Table1"] = new JObject { ["Columns"] = new JObject { ["Colour"] = "System.String" }, ["Rows"] = new JArray() } };

            Assert.Equal(new[] { "Number", "Qty", "Status" }, ((JObject)data["FBillHead"]["Columns"]).Properties().Select(c => c.Name));
            // The structure check rejects the unknown table but accepts the template's own, even
            // with a row that is missing Number.
            Assert.False((bool)session.Call("DataMigration.DataMigrationService.CheckDataTable", wrong, form.BusinessInfo, result, ctx));
            Assert.True((bool)session.Call("DataMigration.DataMigrationService.CheckDataTable", data, form.BusinessInfo, result, ctx));
            JToken records = session.Call("DataMigration.DataMigrationService.BuildDynamicFromDataSet", ctx, (int)BuildType.New, form, data);
            // The record check catches the missing required Number in the second record; once that
            // record is removed, the import succeeds.
            Assert.False((bool)session.Call("DataMigration.DataMigrationService.CheckDynamicObject", records, form.BusinessInfo, result, ctx));
            ((JArray)records["DataEntities"]).RemoveAt(1);
            Assert.True((bool)session.Call("DataMigration.DataMigrationService.ImportData", records, form.BusinessInfo, ctx, null)["IsSuccess"]);
            Assert.Equal("7", session.Scalar("SELECT FQTY FROM T_SAL_ORDER WHERE FBILLNO='SO7'"));
        }

        [Fact]
        public void A_custom_upgrade_plug_in_runs_with_both_contexts()
        {
            var source = new Session();

            IOperationResult result = service.CustomUpgradeData(ctx, source.Context, typeof(UpgradePlugIn).AssemblyQualifiedName, new Dictionary<string, object> { { "Rate", 2 } });

            // The plug-in is named by its assembly-qualified type name, and its UpgradeData
            // receives the source context and the globals, so the message is the source id, a
            // colon and the Rate 2.
            Assert.Equal(source.Context.DBId + ":2", result.OperateResult.Single().Message);
        }

        /// <summary>
        /// Reports one successful result whose message joins the source data centre id and the Rate
        /// global, showing which context and values the service handed it.
        /// </summary>
        public class UpgradePlugIn
        {
            public IOperationResult UpgradeData(Context ctx, Context source, Dictionary<string, object> globals)
            {
                var result = new OperationResult();
                result.OperateResult.Add(new OperateResult { SuccessStatus = true, Message = source.DBId + ":" + globals["Rate"] });
                return result;
            }
        }
    }
}
