/*
 * Tests import and export through the in-out data service, on the sales order form with permission
 * control on and Number required. Rows builds an import parameter from the service's own template,
 * with one complete row and one without a number. The tests check that exported records take the
 * template's string columns plus Id, and that a non-admin user needs the form's import permission
 * granted through a role. They also check that rows failing validation go to a fail set while the
 * rest are saved, and that an admin imports with no grant.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.InputOutput;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class InOutDataServiceTests
    {
        /// <summary>
        /// Key of the permission item that must be granted for import to be allowed.
        /// </summary>
        private const string ImportItem = "e74ced203de9497f84724e86b17fde13";
        private readonly Session session = new Session().LogIn(7, "ann");
        private readonly InOutDataService service;
        private readonly FormMetadata form;

        public InOutDataServiceTests()
        {
            // Locale 2052, which the language of the refusal message checked below matches.
            session.Context.UserLocale = new System.Globalization.CultureInfo(2052);
            // The user row must exist for the permission and admin checks.
            session.AddUser(7, "ann", "pw");
            service = new InOutDataService(session.KDContext);
            form = SalesOrder.Save(session);
            // Turns on permission control so that imports are checked, and makes the first head
            // field, Number, required.
            form.BusinessInfo.Form.SupportPermissionControl = 1;
            form.BusinessInfo.Entities[0].Fields[0].MustInput = true;
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(form);
        }

        private InputOutputParameter Rows()
        {
            // The template has one head table whose Number, Qty and Status columns are all
            // strings, with no rows; values are added in that order.
            DataSet data = service.GetImportTemplateData(form.BusinessInfo);
            data.Tables[0].Rows.Add("SO1", 5, "A");
            // No number, so this row fails the required check.
            data.Tables[0].Rows.Add(null, 6, "A");
            return new InputOutputParameter { FormId = "SAL_ORDER", Source = data };
        }

        [Fact]
        public void Records_export_in_the_import_templates_shape()
        {
            session.Sql("INSERT INTO T_SAL_ORDER VALUES (1, 'SO1', 5, 'A')");
            // BatchLoad by id returns the records, as JSON in the form's object type, and they go
            // straight into the export.
            JToken records = session.Call("BusinessData.BusinessDataService.BatchLoad", new object[] { 1 }, form.BusinessInfo.GetDynamicObjectType());

            JToken exported = session.Call("InOutDataService.GetImportOutData", form.BusinessInfo, records)["FBillHead"];

            // Every value is exported as a string, with Id appended after the template columns.
            Assert.Equal("{\"Number\":\"SO1\",\"Qty\":\"5\",\"Status\":\"A\",\"Id\":\"1\"}", exported["Rows"].Single().ToString(Newtonsoft.Json.Formatting.None));
            // The template itself has no Id column.
            Assert.Equal("{\"FBillHead\":{\"Columns\":{\"Number\":\"System.String\",\"Qty\":\"System.String\",\"Status\":\"System.String\"},\"Rows\":[]}}",
                session.Call("InOutDataService.GetImportTemplateData", form.BusinessInfo).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void An_import_needs_the_import_permission_of_a_user_who_is_no_admin()
        {
            // With no grant, the whole import is refused with one message naming the form.
            JToken refused = session.Call("InOutDataService.ImportData", Rows())["Result"];

            Assert.False((bool)refused["IsSuccess"]);
            Assert.Equal("没有“销售订单”的引入权限。", (string)refused["OperateResult"].Single()["Message"]);
            // Grants role R1 the import item with 1 and VIEW with 0; the user is then added to R1.
            Assert.True(service.ImportFuncPermissionData("R1", "SAL_ORDER", new Dictionary<string, string> { { ImportItem, "1" }, { "VIEW", "0" } }));
            session.Sql("INSERT INTO T_SEC_ROLEUSER VALUES ('R1', 7, NULL)");

            InputOutputRetParameter imported = service.ImportData(Rows());

            // Each row gets its own result: the first saved, the second failed.
            Assert.Equal(new[] { true, false }, imported.Result.OperateResult.Select(r => r.SuccessStatus));
            // The failed row goes to the fail set with its error, and only SO1 reaches the table.
            Assert.Equal("Number is required.", imported.FailDataSet.Tables[0].Rows.Cast<DataRow>().Single()["Error"]);
            Assert.Equal("SO1", session.Scalar("SELECT GROUP_CONCAT(FBILLNO) FROM T_SAL_ORDER"));
        }

        [Fact]
        public void An_admin_imports_without_the_permission_and_a_form_id_is_required()
        {
            // An Admin user type skips the permission check.
            session.Sql("UPDATE T_SEC_USER SET FUSERTYPE='Admin' WHERE FUSERID=7");

            Assert.True(service.ImportData(Rows()).Result.OperateResult.First().SuccessStatus);
            // A parameter without a form id throws rather than returning a failed result.
            Assert.Throws<System.ArgumentNullException>(() => service.ImportData(new InputOutputParameter()));
        }
    }
}
