/*
 * Checks the app-designer service's database helpers against rows seeded into a per-test Session.
 * These helpers run parameterised SQL and read installed packages, object types and their heirs,
 * export schemas and insert scripts. They also look up console entries, bill types, assistant
 * data, filter schemes, data rules, roles, system parameters and convert rules. Each test seeds
 * only the tables it reads, and then calls the service directly or, where the result is read as
 * JSON, through Session.Call. Several lookups give null or an empty string for an unknown id
 * instead of throwing.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using Kingdee.BOS;
using Kingdee.BOS.ServiceFacade.ServicesStub.AppDesigner;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class AppDesignerServiceTests
    {
        private readonly Session session = new Session();
        private readonly AppDesignerService service;

        /// <summary>
        /// A new instance per test gives each test a fresh Session and a service on its context.
        /// </summary>
        public AppDesignerServiceTests()
        {
            service = new AppDesignerService(session.KDContext);
        }

        [Fact]
        public void RunSql_binds_its_parameters()
        {
            // The id holds a single quote, so the row is stored as R'1 only when the value is
            // bound as a parameter. The check below has to double the quote as R''1 in literal
            // SQL.
            service.RunSql("INSERT INTO T_SEC_ROLE (FROLEID, FNUMBER, FISDEFAULT) VALUES (@id, @number, 0)", new List<SqlParam>
            {
                new SqlParam("@id", KDDbType.String, "R'1"),
                new SqlParam("@number", KDDbType.AnsiString, "admin")
            });

            Assert.Equal("admin", session.Scalar("SELECT FNUMBER FROM T_SEC_ROLE WHERE FROLEID='R''1'"));
        }

        [Fact]
        public void Installed_packages_come_newest_first_and_a_developer_code_is_synced()
        {
            // Both packages start with ISV0 and dev code OLD, and only P1 has names, in 2052 and
            // 1033.
            session.Sql("INSERT INTO T_BOS_INSTALLEDPACKAGE VALUES ('P1','1.0','ISV0','OLD','2020-01-01')",
                "INSERT INTO T_BOS_INSTALLEDPACKAGE VALUES ('P2','2.0','ISV0','OLD','2021-01-01')",
                "INSERT INTO T_BOS_INSTALLEDPACKAGE_L VALUES ('P1',2052,'甲'), ('P1',1033,'A')");

            // SynAppDev moves each package with dev code OLD to NEW and to ISV9, and returns true.
            Assert.True(service.SynAppDev("OLD", "ISV9", "NEW"));

            DataTable packages = service.GetInstalledPackage();
            // P2, installed in 2021, comes before P1 from 2020.
            Assert.Equal(new object[] { "P2", "P1" }, packages.Rows.Cast<DataRow>().Select(r => r["fieldkey"]).ToArray());
            // P1's name is taken from its 2052 row, not the 1033 one.
            Assert.Equal("甲", packages.Rows[1]["fieldname"]);
            Assert.All(packages.Rows.Cast<DataRow>(), r => Assert.Equal("NEW", r["fdevcode"]));
            Assert.All(packages.Rows.Cast<DataRow>(), r => Assert.Equal("ISV9", r["fisvid"]));
        }

        [Fact]
        public void Object_types_versions_and_the_forms_that_inherit_a_form()
        {
            // CHILD inherits BASE and GRANDCHILD inherits CHILD, so finding the heirs has to go
            // past one level; OTHER has no base.
            session.Sql("INSERT INTO T_MDL_ELEMENTTYPE VALUES ('100')", "INSERT INTO T_MDL_ELEMENTTYPE_L VALUES ('100',2052,'单据')",
                "INSERT INTO T_META_OBJECTTYPE (FID, FVERSION, FBASEOBJECTID) VALUES ('BASE','v1',NULL), ('CHILD','v2','BASE'), ('GRANDCHILD','v3','CHILD'), ('OTHER','v4',NULL)");

            Assert.Equal("单据", service.GetDymDocMent().Single()["FNAME"]);
            Assert.Equal("v2", service.GetVersion("CHILD"));
            Assert.Null(service.GetVersion("NONE"));
            // Both the direct heir and the indirect one are returned, in that order.
            Assert.Equal(new[] { "CHILD", "GRANDCHILD" }, service.GetInhertFormID("BASE"));
        }

        [Fact]
        public void Export_schema_insert_ids_and_a_field_content()
        {
            session.Sql("INSERT INTO T_SEC_ROLE VALUES ('R1','N1',1), ('R2','N2',0), ('R3',NULL,0)");

            // The export gives the table's columns with no rows, although the table holds three
            // rows.
            JToken schema = session.Call("AppDesigner.AppDesignerService.GetExportData", "T_SEC_ROLE");
            Assert.Empty(schema["Rows"]);
            Assert.Equal(new[] { "FROLEID", "FNUMBER", "FISDEFAULT" }, ((JObject)schema["Columns"]).Properties().Select(c => c.Name));
            // Only rows matching the where text FISDEFAULT=0 give their FNUMBER: R2 gives N2, and
            // R3 adds nothing because its number is NULL.
            Assert.Equal(new[] { "N2" }, service.GetInsertScriptID("T_SEC_ROLE", "FNUMBER", "FISDEFAULT=0"));
            Assert.Equal("N1", service.GetFieldContent("T_SEC_ROLE", "FROLEID", "R1", "FNUMBER"));
            // A key with no row gives an empty string, not null.
            Assert.Equal("", service.GetFieldContent("T_SEC_ROLE", "FROLEID", "R9", "FNUMBER"));
        }

        [Fact]
        public void Assistant_data_insert_scripts_in_both_forms()
        {
            session.Sql("INSERT INTO T_BAS_ASSISTANTDATA (FID, FTOPCLASSID, FISSYSPRESET) VALUES ('A1','T1',0)", "INSERT INTO T_BAS_ASSISTANTDATA_L VALUES ('L1','A1',2052,'颜色')",
                "INSERT INTO T_BAS_ASSISTANTDATAENTRY (FENTRYID, FID, FNUMBER, FISSYSPRESET) VALUES ('E1','A1','RED',0)", "INSERT INTO T_BAS_ASSISTANTDATAENTRY_L VALUES ('EL1','E1',2052,'红')");

            List<Dictionary<string, string>> scripts = service.GetAssistantDataEntry("A1");
            // The scripts come one per table, each keyed by its table name, in this order: header,
            // header names, entry names, entries.
            Assert.Equal(new[] { "T_BAS_ASSISTANTDATA", "T_BAS_ASSISTANTDATA_L", "T_BAS_ASSISTANTDATAENTRY_L", "T_BAS_ASSISTANTDATAENTRY" },
                scripts.Select(s => s.Keys.Single()));
            // Columns the seed left unset, such as FSEQ, appear as NULL in the generated insert.
            Assert.Contains("INSERT INTO T_BAS_ASSISTANTDATAENTRY (FENTRYID,FID,FNUMBER,FISSYSPRESET,FSEQ) VALUES ('E1','A1','RED',0,NULL);", scripts[3].Values.Single());

            List<Dictionary<string, string>> chosen = service.GetAssistantDataEntry("A1", "FID", "FNAME", "FNUMBER", "FDATAVALUE");
            // With the extra arguments, the entry-name script holds the single column FDATAVALUE,
            // which carries the entry's name.
            Assert.Equal("INSERT INTO T_BAS_ASSISTANTDATAENTRY_L (FDATAVALUE) VALUES ('红');", chosen[2].Values.Single().Trim());
        }

        [Fact]
        public void Console_entries_and_mobile_console_groups()
        {
            session.Sql("INSERT INTO T_META_CONSOLESUBFUNC VALUES ('S1')", "INSERT INTO T_META_CONSOLESUBFUNC_L VALUES ('S1',2052,'销售')",
                "INSERT INTO T_META_CONSOLEDETAIL VALUES ('D1','S1','SAL_ORDER')", "INSERT INTO T_META_CONSOLEDETAIL_L VALUES ('D1',2052,'订单')",
                "INSERT INTO T_BAS_MOBILECONSOLE VALUES ('M1','G1')");

            // The id lookups return the id when the row exists and null when it does not.
            Assert.Equal("S1", service.GetSubFuncID("S1"));
            Assert.Null(service.GetSubFuncID("S2"));
            Assert.Equal("D1", service.GetDetailFuncID("D1"));
            DataRow detail = service.GetConsoleDetail("SAL_ORDER").Rows.Cast<DataRow>().Single();
            // A detail row joins the detail to its sub-function: detail id, detail name,
            // sub-function id, sub-function name.
            Assert.Equal(new object[] { "D1", "订单", "S1", "销售" }, detail.ItemArray);
            Assert.Equal("G1", service.GetMobileConsleGroup("M1"));
            // A missing mobile console gives an empty string.
            Assert.Equal("", service.GetMobileConsleGroup("M2"));
        }

        [Fact]
        public void Bill_types_of_a_form()
        {
            session.Sql("INSERT INTO T_BAS_BILLTYPE (FBILLTYPEID, FBILLFORMID) VALUES ('B1','SAL_ORDER'), ('B2','SAL_ORDER')");

            Assert.Equal(2, service.GetBillType("SAL_ORDER").Rows.Count);
            // A form with no bill types gives null rather than an empty table.
            Assert.Null(service.GetBillType("PUR_ORDER"));
        }

        [Fact]
        public void Assistant_data_and_whether_it_is_preset()
        {
            // Locale 2052 matches the seeded name rows.
            session.Context.UserLocale = new CultureInfo(2052);
            session.Sql("INSERT INTO T_BAS_ASSISTANTDATA (FID, FTOPCLASSID, FISSYSPRESET) VALUES ('OWN','T1',0), ('PRESET','T1',1), ('EDITED','T1',1)",
                "INSERT INTO T_BAS_ASSISTANTDATAENTRY (FENTRYID, FID, FNUMBER, FISSYSPRESET) VALUES ('E1','PRESET','X',1), ('E2','EDITED','Y',0)",
                "INSERT INTO T_BAS_ASSISTANTDATA_L VALUES ('1','OWN',2052,'自有'), ('2','PRESET',2052,'预置'), ('3','EDITED',2052,'改过')",
                "INSERT INTO T_META_TOPCLASS_L VALUES ('T1',2052,'基础')");

            Assert.Equal("OWN", service.GetAssistantDataID("OWN"));
            Assert.Null(service.GetAssistantDataID("NONE"));
            // EDITED is preset itself but has an entry that is not, so it counts as non-preset
            // along with OWN; PRESET, whose entry is preset too, is left out. The order is not
            // part of the check, hence OrderBy.
            Assert.Equal(new[] { "EDITED", "OWN" }, session.Call("AppDesigner.AppDesignerService.GetAssistantDataUnSysPreset").Select(o => (string)o["FID"]).OrderBy(i => i));
            Assert.True(service.IsSystemPresetAssistantData("PRESET"));
            // For the same reason, EDITED is not reported as preset.
            Assert.False(service.IsSystemPresetAssistantData("EDITED"));
        }

        [Fact]
        public void Filter_schemes_all_and_by_form()
        {
            session.Sql("INSERT INTO T_META_OBJECTTYPE_L VALUES ('F1',2052,'表一'), ('F2',2052,'表二')",
                "INSERT INTO T_BAS_FILTERSCHEME VALUES ('S1','F1',1,'<x/>'), ('S2','F2',0,'<y/>')",
                "INSERT INTO T_BAS_FILTERSCHEME_L VALUES ('S1',2052,'默认'), ('S2',2052,'其他')");

            Assert.Equal("S1", service.GetFilterPlanID("S1"));
            Assert.Equal(2, service.GetFilterPlan().Count);
            // Scheme content is returned as stored, filtered by form.
            Assert.Equal("<y/>", service.GetFilterPlanByFormID("F2").Single()["FSCHEME"]);
        }

        [Fact]
        public void Data_rules_although_their_sql_holds_ideographic_spaces()
        {
            session.Sql("INSERT INTO T_META_OBJECTTYPE_L VALUES ('F1',2052,'表一')", "INSERT INTO T_SEC_DATARULE VALUES ('I1','N1',1,'F1')",
                "INSERT INTO T_SEC_DATARULE_L VALUES ('I1',2052,'规则　一')");

            var rule = service.GetDataRule().Single();
            // The ideographic space inside the name comes back unchanged.
            Assert.Equal("规则　一", rule["FNAME"]);
            Assert.Equal("表一", rule["FOBJECTNAME"]);
        }

        [Fact]
        public void Roles_and_whether_a_role_is_preset()
        {
            session.Sql("INSERT INTO T_SEC_ROLE VALUES ('R1','ADMIN',1), ('R2','USER',0)", "INSERT INTO T_SEC_ROLE_L VALUES ('R1',2052,'管理员'), ('R2',2052,'用户')");

            Assert.Equal("R2", service.GetRoleDataID("R2"));
            // The names are expected in role order: ADMIN before USER.
            Assert.Equal(new[] { "管理员", "用户" }, service.GetRoleData().Select(r => (string)r["FNAME"]));
            Assert.True(service.IsSystemPresetRoleData("R1"));
            Assert.False(service.IsSystemPresetRoleData("R2"));
        }

        [Fact]
        public void System_parameters_with_their_names_in_the_user_language()
        {
            session.Context.UserLocale = new CultureInfo(2052);
            session.Sql("INSERT INTO T_BAS_SYSPARAMETER (FID, FORGID, FACCTBOOKID, FPARAMETEROBJID, FACCTPOLICYID) VALUES ('P1',1,0,'SAL_PARAM',0)", "INSERT INTO T_META_OBJECTTYPE (FID, FSUBSYSID) VALUES ('SAL_PARAM','SAL')",
                "INSERT INTO T_META_OBJECTTYPE_L VALUES ('SAL_PARAM',2052,'销售参数')", "INSERT INTO T_META_SUBSYSTEM VALUES ('SAL','SCM')",
                "INSERT INTO T_META_SUBSYSTEM_L VALUES ('SAL',2052,'销售')", "INSERT INTO T_META_TOPCLASS_L VALUES ('SCM',2052,'供应链'), ('SCM',1033,'SCM')",
                "INSERT INTO T_ORG_ORGANIZATIONS_L VALUES (1,2052,'总部')");

            JToken parameter = session.Call("AppDesigner.AppDesignerService.GetSysParamList").Single();
            // The names follow the chain from parameter to object type, subsystem and top class,
            // each in 2052, plus the organisation name. Account book 0 has no name, so BOOKNAME is
            // null.
            Assert.Equal(new[] { "销售参数", "销售", "供应链", "总部", null },
                new[] { "BILLNAME", "SUBNAME", "TOPNAME", "ORGNAME", "BOOKNAME" }.Select(k => (string)parameter[k]));
            Assert.Equal("SAL_PARAM", service.GetSysParam("P1").Single()["FPARAMETEROBJID"]);
        }

        [Fact]
        public void The_path_of_a_convert_rule()
        {
            session.Sql("INSERT INTO T_META_CONVERTRULE (FID, FSOURCEFORMID, FTARGETFORMID) VALUES ('C1','SAL_ORDER','SAL_OUTSTOCK')");

            var path = service.GetConvertPath("C1").Single();
            Assert.Equal("SAL_ORDER", path["FSOURCEFORMID"]);
            Assert.Equal("SAL_OUTSTOCK", path["FTARGETFORMID"]);
        }
    }
}
