/*
 * Drives the unit-test service, which replays stored UI actions against forms and runs test
 * plug-ins. The constructor saves a sales order form with a numbering plug-in, a disabled Status
 * control, a button and two toolbar items, plus a material form. It also creates their tables and
 * rows and links test U1 (sales order) and U2 (material) under entry E1. Action appends action
 * rows to E1 in order, and Run posts a request to TestObjectAction for bill T1 in the logged-in
 * session. Outcomes flattens the returned case results into lines of method, completed flag and
 * message. The last test opens, finds and closes views in-process through RequestService.
 */
using System;
using System.Linq;
using System.Net;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.UnitTest;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceFacade.ServicesStub.Metadata;
using Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest;
using Kingdee.BOS.Web.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>A form plug-in: its button numbers the bill after its quantity, and an entry cell's button marks the cell.</summary>
    public class NumberingPlugIn
    {
        /// <summary>
        /// Appends "!" to the clicked cell's value on the same row. The first test's stored entry
        /// value "Bolt!" comes from this.
        /// </summary>
        public void EntryButtonCellClick(IDynamicFormView view, string key, int row)
        {
            view.Model.SetValue(key, view.Model.GetValue(key, row) + "!", row);
        }

        public void ButtonClick(IDynamicFormView view, string key, int row)
        {
            // Sets Number to "P-" plus the head quantity, so Qty 5 gives "P-5".
            view.Model.SetValue("Number", "P-" + view.Model.GetValue("Qty", 0), 0);
        }
    }

    /// <summary>A test plug-in: it sets a value, fails once, and switches to another form twice.</summary>
    public class OrderTestPlugIn : AbstractUnitTestPlugIn
    {
        /// <summary>
        /// ExecuteSeq, not declaration order, decides the run order: SetsTheQuantity (1), then
        /// Fails (2), then SwitchesToTheMaterial (3).
        /// </summary>
        [TestMethod(ExecuteSeq = 2)]
        public void Fails()
        {
            // The exception's message becomes this case's failing message.
            throw new InvalidOperationException("the quantity is wrong");
        }

        [TestMethod(ExecuteSeq = 1)]
        public void SetsTheQuantity()
        {
            ((IDynamicFormView)View).Model.SetValue("Qty", 4, 0);
            // Adds an extra line, which Outcomes shows right after this method's own outcome, e.g.
            // "qty 4".
            UnitTestResult.Add("qty " + ((IDynamicFormView)View).Model.GetValue("Qty", 0));
        }

        [TestMethod(ExecuteSeq = 3)]
        public void SwitchesToTheMaterial()
        {
            // Opens the material form as a new view. The name set in it is read back through
            // TestService by the view's page id.
            IDynamicFormView material = TestService.SwitchToNewView(new DynamicFormShowParameter { FormId = "BD_MATERIAL" });
            material.Model.SetValue("Name", "bolt", 0);
            UnitTestResult.Add(material.BillBusinessInfo.GetForm().Id + " " + TestService.GetView(material.OpenParameter.PageId).Model.GetValue("Name", 0));
            // Switching to another new view closes the first material view, so RequestService no
            // longer finds it and "closed" is recorded.
            TestService.SwitchToNewView(new DynamicFormShowParameter { FormId = "BD_MATERIAL" });
            UnitTestResult.Add(RequestService.GetView(material.OpenParameter.PageId) == null ? "closed" : "open");
        }
    }

    public class UnitTestServiceTests
    {
        /// <summary>
        /// Logging in as user 7 gives the posted requests a user context through the session
        /// cookie.
        /// </summary>
        private readonly Session session = new Session().LogIn(7, "ann");

        public UnitTestServiceTests()
        {
            // SalesOrder.Save already saved the form and created its tables. The form is changed
            // below and saved again.
            FormMetadata form = SalesOrder.Save(session);
            form.BusinessInfo.Form.PlugIns = typeof(NumberingPlugIn).AssemblyQualifiedName;
            form.BusinessInfo.Form.SubsysId = "SAL";
            // The ALTER TABLE below adds the matching FACCOUNT column.
            form.BusinessInfo.Entities[0].Fields.Add(new Field { Key = "Account", FieldName = "FACCOUNT" });
            // The entry's material field looks up BD_MATERIAL. In the first test the value "M2" is
            // therefore stored as the material's id, 2.
            form.BusinessInfo.Entities[1].Fields[0].LookupObject = "BD_MATERIAL";
            form.BusinessInfo.Controls.Add(new FormControl { Key = "Status", Enabled = false });
            form.BusinessInfo.Controls.Add(new FormControl { Key = "btnNumber" });
            form.BusinessInfo.BarItems.Add(new BarItem { Key = "tbSave", Operation = "Save" });
            form.BusinessInfo.BarItems.Add(new BarItem { Key = "tbDelete", Operation = "Delete" });
            var metadata = new MetadataService(session.KDContext);
            metadata.Save(form);
            metadata.Save(Forms.Make("BD_MATERIAL", "T_BD_MATERIAL", "Number:FNUMBER", "Name:FNAME"));
            // The flex-item rows pair the localized name at locale 2052 with FF100001, which the
            // Account check expects as "FF100001:D01". The detail rows tie U1 to SAL_ORDER and U2
            // to BD_MATERIAL, and E1 links U1 to U2.
            session.Sql("ALTER TABLE T_SAL_ORDER ADD COLUMN FACCOUNT", "CREATE TABLE T_BD_MATERIAL (FID INTEGER PRIMARY KEY, FNUMBER, FNAME)",
                "INSERT INTO T_BD_MATERIAL VALUES (1, 'M1', 'bolt'), (2, 'M2', 'nut')",
                "INSERT INTO T_BD_FLEXITEMPROPERTY VALUES ('F1', 'FF100001')", "INSERT INTO T_BD_FLEXITEMPROPERTY_L VALUES ('F1', 2052, '部门')",
                "INSERT INTO T_BAS_UNITTESTDETAIL VALUES ('U1', 'SAL_ORDER'), ('U2', 'BD_MATERIAL')",
                "INSERT INTO T_BAS_AUTOTESTENTRY VALUES ('E1', 'U1', 'U2')");
        }

        /// <summary>
        /// Numbers the actions of this test instance. xUnit makes a new instance per test, so ids
        /// restart at A1 with sequence 1.
        /// </summary>
        private int seq;

        private void Action(string unitTest, string type, string entity, string field, int row, string value, int valueType = 0, int controlType = 0)
        {
            // Placeholder {8} is the control type and {6} is the value type. The delay is always
            // 0, and the values are spliced in as SQL text.
            session.Sql(string.Format("INSERT INTO T_BAS_AUTOTESTENTRYACTION (FENTRYID, FUNITTESTID, FACTIONID, FSEQID, FACTIONTYPE, FENTITYKEY, FFIELDKEY, FROWNUM, FFIELDCTLTYPE, FFIELDVALUETYPE, FFIELDVALUE, FDELAY) "
                + "VALUES ('E1', '{0}', 'A{1}', {1}, '{2}', '{3}', '{4}', {5}, {8}, {6}, '{7}', 0)", unitTest, ++seq, type, entity, field, row, valueType, value, controlType));
        }

        private JObject Run(string testPlugIn, string entry = null)
        {
            var para = new JObject { ["billno"] = "T1", ["FormId"] = "SAL_ORDER", ["testplugin"] = testPlugIn };
            // Only when an entry is given does the request name one, so plug-in runs without E1
            // replay no stored actions.
            if (entry != null) para["AutoTestEntryID"] = entry;
            string text;
            // The request JSON goes as one string inside a JSON array, with the session cookie.
            HttpStatusCode status = Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest.UnitTestService.TestObjectAction", new JArray(para.ToString()).ToString(), out text, session.Service.SessionId);
            Assert.True(status == HttpStatusCode.OK, text);
            return JObject.Parse(text);
        }

        private static string Outcomes(JObject result)
        {
            // Produces one line per case result, e.g. "AutoTest True …". The bool is printed as
            // True or False.
            return string.Join("\n", result["TestCaseResults"].Select(r => (string)r["MethodName"] + " " + (bool)r["Completed"] + " " + (string)r["Message"]));
        }

        [Fact]
        public void Runs_the_stored_actions_of_a_form_and_saves_the_results()
        {
            // The actions replay in the order inserted, and each one yields one AutoTest result
            // after the form's three setup results. Checking Qty against "5.0" passes for the 5
            // set, while the entry check against "Nut" fails because row 1 holds "Bolt".
            Action("U1", "SETVALUE", "FBillHead", "Qty", 0, "5", 106);
            Action("U1", "SETVALUE", "FEntity", "Material", 1, "Bolt");
            Action("U1", "CHECKVALUE", "FBillHead", "Qty", 0, "5.0");
            Action("U1", "CHECKVALUE", "FEntity", "Material", 1, "Nut");
            Action("U1", "SETVALUE", "FBillHead", "Status", 0, "B");
            Action("U1", "CHECKENABLE", "FBillHead", "Status", 0, "false");
            Action("U1", "CHECKVISIBLE", "FBillHead", "Number", 0, "true");
            Action("U1", "CLICKBUTTON", "FBillHead", "btnNumber", 0, "");
            Action("U1", "CHECKVALUE", "FBillHead", "Number", 0, "P-5");
            Action("U1", "CLICKENTITYROW", "FEntity", "", 1, "");
            Action("U1", "CLICKENTRYCELLBUTTON", "FEntity", "Material", 1, "");
            Action("U1", "SETVALUE", "FEntity", "Material", 2, "M2", 0, 13);
            Action("U1", "CHECKVALUE", "FEntity", "Material", 2, "2");
            Action("U1", "SETVALUE", "FBillHead", "Account", 0, "部门：D01", 0, 60523);
            Action("U1", "CHECKVALUE", "FBillHead", "Account", 0, "FF100001:D01");
            Action("U1", "CLICKMENU", "FBillHead", "tbSave", 0, "");
            // Switching to the child view moves the replay to U2. That adds a second pair of setup
            // results, and U2's two actions run on the material form before a switch back to the
            // order.
            Action("U1", "SWITCHCHILDVIEW", "FBillHead", "", 0, "");
            Action("U2", "SETVALUE", "FBillHead", "Name", 0, "nut");
            Action("U2", "CHECKVALUE", "FBillHead", "Name", 0, "nut");
            // tbNone is not a bar item of the form, so the last action fails with a
            // missing-menu-item message.
            Action("U1", "CLICKMENU", "FBillHead", "tbNone", 0, "");

            JObject result = Run(typeof(DefaultUnitTestPlugIn).AssemblyQualifiedName, "E1");

            Assert.Equal(string.Join("\n",
                "TestGetDynamicFormConfig True 执行成功", "TestGetUIMetadata True 执行成功", "TestLoadData True 执行成功",
                "AutoTest True 执行成功", "AutoTest True 执行成功", "AutoTest True 匹配", "AutoTest False 不匹配，期望值为Nut，但实际值为Bolt",
                "AutoTest False Status of SAL_ORDER is locked.", "AutoTest True 匹配", "AutoTest True 匹配", "AutoTest True 执行成功", "AutoTest True 匹配",
                "AutoTest True 执行成功", "AutoTest True 执行成功", "AutoTest True 执行成功", "AutoTest True 匹配", "AutoTest True 执行成功", "AutoTest True 匹配", "AutoTest True 执行成功",
                "TestGetDynamicFormConfig True 执行成功", "TestLoadData True 执行成功", "AutoTest True 成功切换到过滤界面", "AutoTest True 执行成功", "AutoTest True 匹配",
                "AutoTest True 已切换回原业务对象", "AutoTest False SAL_ORDER has no menu item tbNone."), Outcomes(result));
            Assert.Equal("SAL", (string)result["SubSystemId"]);
            // The saved head holds the number set by the button, the quantity and the resolved
            // account.
            Assert.Equal("P-5/5/FF100001:D01", session.Scalar("SELECT FBILLNO || '/' || FQTY || '/' || FACCOUNT FROM T_SAL_ORDER"));
            // The entry rows hold "Bolt!" from the cell button and 2 from the material looked up
            // by number M2.
            Assert.Equal("Bolt!,2", session.Scalar("SELECT GROUP_CONCAT(FMATERIAL) FROM T_SAL_ORDERENTRY"));
            // FALLNORMAL is 0 because some of the cases failed.
            Assert.Equal("0", Convert.ToString(session.Scalar("SELECT FALLNORMAL FROM T_BAS_UNITTESTRESULT WHERE FBILLNO = 'T1' AND FOBJECTTYPEID = 'SAL_ORDER'")));
            // One result entry row is saved per case result returned.
            Assert.Equal((long)result["TestCaseResults"].Count(), session.Scalar("SELECT COUNT(*) FROM T_BAS_UNITTESTRESULTENTRY"));
        }
    

        [Fact]
        public void A_confirmation_answers_the_question_of_the_menu_item_before_it_and_fails_without_one()
        {
            Action("U1", "SETVALUE", "FBillHead", "Qty", 0, "5", 106);
            Action("U1", "CLICKMENU", "FBillHead", "tbSave", 0, "");
            Action("U1", "CLICKMENU", "FBillHead", "tbDelete", 0, "");
            Action("U1", "CLICKCONFIRMBUTTON", "FBillHead", "", 0, "1");
            Action("U1", "CLICKCONFIRMBUTTON", "FBillHead", "", 0, "1");
            Action("U1", "NOSUCHACTION", "FBillHead", "", 0, "");

            // Skip(3) below passes over the form's three setup results.
            string[] outcomes = Outcomes(Run(typeof(DefaultUnitTestPlugIn).AssemblyQualifiedName, "E1")).Split('\n');

            // The first confirmation answers the question raised by tbDelete. The second has no
            // menu question before it and fails on button key 1.
            Assert.Equal(new[] { "AutoTest True 执行成功", "AutoTest True 执行成功", "AutoTest True 执行成功", "AutoTest True 执行成功", "AutoTest False 按钮键值1不存在" }, outcomes.Skip(3).Take(5));
            // The unknown action type fails with a message the test does not fix.
            Assert.StartsWith("AutoTest False ", outcomes[8]);
            // No order row is left: the confirmed delete removed the order that tbSave stored.
            Assert.Equal(0L, session.Scalar("SELECT COUNT(*) FROM T_SAL_ORDER"));
        }

        [Fact]
        public void Runs_a_test_plug_ins_methods_in_their_order_and_switches_views_for_it()
        {
            // No entry is given, so only the plug-in's own methods run, followed by their extra
            // lines.
            string[] outcomes = Outcomes(Run(typeof(OrderTestPlugIn).AssemblyQualifiedName)).Split('\n');
            string[] unknown = Outcomes(Run("No.Such.PlugIn")).Split('\n');

            // Lines are compared without a trailing carriage return.
            Assert.Equal(new[] { "SetsTheQuantity True 执行成功", "qty 4" }, outcomes.Skip(3).Take(2).Select(o => o.TrimEnd('\r')));
            Assert.StartsWith("Fails False the quantity is wrong", outcomes[5]);
            // Each switch to a new view adds its own pair of setup results, which come before the
            // method's outcome and its two extra lines.
            Assert.Equal(new[] { "TestGetDynamicFormConfig True 执行成功", "TestLoadData True 执行成功", "TestGetDynamicFormConfig True 执行成功", "TestLoadData True 执行成功",
                "SwitchesToTheMaterial True 执行成功", "BD_MATERIAL bolt", "closed" }, outcomes.Skip(outcomes.Length - 7).Select(o => o.TrimEnd('\r')));
            // A plug-in type that cannot be loaded gives a single failing CallTestPlugIn case at
            // the top, and four lines in all.
            Assert.Equal("CallTestPlugIn False 加载测试插件“No.Such.PlugIn”失败", unknown[0]);
            Assert.Equal(4, unknown.Length);
        }
    

        [Fact]
        public void The_request_service_calls_opens_gets_and_closes_forms_in_the_test_session_of_its_context()
        {
            // Registers the metadata service in the session manager of the "unittestUserToken"
            // session, where the request service looks services up.
            CommonSession.GetCurrent("unittestUserToken").SessionManager.AddService("FormMetaDataService", typeof(Kingdee.BOS.Web.DynamicForm.DynamicFormMetaDataService));
            RequestService requests = RequestService.GetInstance(session.KDContext);

            // Calling GetDynamicFormConfig for SAL_ORDER opens a view and returns its pageId.
            string page = (string)((JSONObject)requests.CallDynamicFormService("FormMetaDataService", "SAL_ORDER", "GetDynamicFormConfig", new JSONObject()))["pageId"];
            IDynamicFormView view = requests.GetView(page);
            // An action list as a client would receive it, showing SAL_ORDER on that page.
            var shown = new JSONArray { ActionsUtil.CreateAction("showDynamicForm", new JSONArray { new JSONObject { { "pageId", page }, { "formid", "SAL_ORDER" } } }) };

            Assert.Equal("SAL_ORDER", view.BillBusinessInfo.GetForm().Id);
            // OpenForm with a different form id finds nothing. Without one it returns the view on
            // that page and marks it for a synchronous callback.
            Assert.Null(requests.OpenForm(shown, "BD_MATERIAL"));
            Assert.Same(view, requests.OpenForm(shown));
            Assert.True(view.OpenParameter.SyncCallBackAction);
            requests.CloseForm("service100", page);
            Assert.Null(requests.GetView(page));
            // Calling a service name that was never registered throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => requests.CallDynamicFormService("NoSuchService", page, "LoadData"));
            // GetInstance returns the same instance for the same context and a different one for
            // another context.
            Assert.Same(requests, RequestService.GetInstance(session.KDContext));
            Assert.NotSame(requests, RequestService.GetInstance(new Session().KDContext));
        }
    }
}
