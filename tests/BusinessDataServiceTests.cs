/*
 * Exercises the business data service against a sales order form that the constructor sets up
 * again for each test. It logs user 7 in, saves the form through SalesOrder.Save and takes its
 * record type. It then seeds orders SO1 to SO3 (Qty 5, 9, 7; Status A, B, C), with entry lines
 * Bolt and Nut on order 1 and Gear on order 2. Tests call the service directly or by method name
 * through session.Call, which passes JSON tokens in and out, and check the results through the
 * service and through raw SQL.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.Deploy;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceFacade.ServicesStub.BusinessData;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class BusinessDataServiceTests
    {
        /// <summary>
        /// Logged in as user 7, the same id the permission test gives roles to.
        /// </summary>
        private readonly Session session = new Session().LogIn(7, "ann");
        private readonly BusinessDataService service;
        private readonly FormMetadata form;
        private readonly DynamicObjectType type;

        public BusinessDataServiceTests()
        {
            service = new BusinessDataService(session.KDContext);
            form = SalesOrder.Save(session);
            type = form.BusinessInfo.GetDynamicObjectType();
            // The head rows go in first so entry rows 10 to 12 can point at orders 1 and 2; order
            // 3 gets no entries, which the delete test counts on.
            session.Sql("INSERT INTO T_SAL_ORDER VALUES (1, 'SO1', 5, 'A'), (2, 'SO2', 9, 'B'), (3, 'SO3', 7, 'C')",
                "INSERT INTO T_SAL_ORDERENTRY VALUES (10, 1, 'Bolt'), (11, 1, 'Nut'), (12, 2, 'Gear')");
        }

        /// <summary>
        /// Joins the Number of each record with commas in the order given, so orders 2 and 3 give
        /// "SO2,SO3"; an empty sequence gives an empty string.
        /// </summary>
        private static string Numbers(IEnumerable<DynamicObject> records)
        {
            return string.Join(",", records.Select(r => r["Number"]));
        }

        [Fact]
        public void Records_load_by_key_query_key_array_form_and_business_info()
        {
            // Load takes the key as a string and brings the entry collection with the head, here
            // the two lines of order 1 in the order Bolt, Nut.
            DynamicObject one = service.Load("1", type);

            Assert.Equal(new object[] { "Bolt", "Nut" }, ((DynamicObjectCollection)one["Entries"]).Select(e => e["Material"]));
            // The filter Qty > 6 keeps SO2 (9) and SO3 (7), and the descending order puts SO2
            // first.
            Assert.Equal("SO2,SO3", Numbers(service.LoadByDyType(type, new QueryBuilderParemeter { Filter = "Qty > 6", OrderBy = "Qty DESC" })));
            // The keys are passed as 3 then 1, yet the expected result is SO1,SO3, so the result
            // is not expected in request order.
            Assert.Equal("SO1,SO3", Numbers(service.BatchLoad(new object[] { 3, 1 }, type)));
            // Only Number is selected, so the returned record has no Qty property and reading it
            // throws KeyNotFoundException; Single also shows that just one order has Status B.
            DynamicObject selected = service.Select("SAL_ORDER", new List<SelectorItemInfo> { new SelectorItemInfo("Number") }, OQLFilter.CreateHeadEntityFilter("Status = 'B'")).Single();
            Assert.Throws<KeyNotFoundException>(() => selected["Qty"]);
            Assert.Equal("SO2", selected["Number"]);
            // A null selector list is accepted, and the filter alone picks SO1.
            Assert.Equal("SO1", Numbers(service.SelectByBusinessInfo(form.BusinessInfo, null, OQLFilter.CreateHeadEntityFilter("Number = 'SO1'"))));
        }

        [Fact]
        public void Bill_numbers_follow_the_forms_bill_code_rule()
        {
            // Two rules are stored, but the rule list below is filtered by form id and should
            // return only the SAL_ORDER row.
            session.Sql("INSERT INTO T_BAS_BILLCODERULE VALUES (1, 'SAL_ORDER', 'SO', 3), (2, 'PUR_ORDER', 'PO', 5)");
            // Orders 1 and 2 are loaded as JSON so they can be passed to GetBillNo by name.
            JToken orders = session.Call("BusinessData.BusinessDataService.BatchLoad", new object[] { 1, 2 }, type);

            Assert.Equal(new object[] { "SO" }, service.LoadBillCodeRuleList("BOS_BillCodeRule", null, "SAL_ORDER").Select(r => r["Prefix"]));
            // Each bill number comes paired with the key of its record. With prefix SO and 3 as
            // the last value of the rule row, order 1 gets SO001 and order 2 gets SO002.
            Assert.Equal("SO001:1,SO002:2", string.Join(",", session.Call("BusinessData.BusinessDataService.GetBillNo", "SAL_ORDER", orders).Select(b => b["BillNo"] + ":" + b["PKValue"])));
            // A later call continues from the same counter, so it yields SO003 instead of starting
            // again at SO001.
            Assert.Equal("SO003", service.GetBillNo("SAL_ORDER", service.BatchLoad(new object[] { 1 }, type)).Single().BillNo);
            // AR_BILL has no rule row, and its expected number is the form id followed by a
            // four-digit counter starting at 0001.
            Assert.Equal("AR_BILL0001", service.GetBillNo("AR_BILL", service.BatchLoad(new object[] { 1 }, type)).Single().BillNo);
        }

        [Fact]
        public void Saving_inserts_new_records_and_replaces_their_entries()
        {
            // The new order is built as JSON with its record type embedded under
            // DynamicObjectType, no Id and one entry line.
            var order = new JObject { ["DynamicObjectType"] = JObject.FromObject(type), ["Number"] = "SO4", ["Entries"] = new JArray(new JObject { ["Material"] = "Pin" }) };
            // BatchSave returns the saved records; the first carries the key given on insert,
            // expected to be 4 after the three seeded orders.
            JToken saved = session.Call("BusinessData.BusinessDataService.BatchSave", form.BusinessInfo, new[] { order })[0];
            // Order 1 is loaded, its first entry (Bolt) is dropped and Qty is set to 50; saving it
            // must replace the entry rows so that only Nut is left.
            JToken first = session.Call("BusinessData.BusinessDataService.Load", "1", type);
            ((JArray)first["Entries"]).RemoveAt(0);
            first["Qty"] = 50;

            session.Call("BusinessData.BusinessDataService.Save", first);
            // Passing the already saved SO4 back to SaveData reports the same key 4 in its
            // OperateResult.
            JToken result = session.Call("BusinessData.BusinessDataService.SaveData", form.BusinessInfo, saved);

            Assert.Equal(4L, (long)saved["Id"]);
            Assert.Equal(4L, (long)result["OperateResult"].Single()["PKValue"]);
            Assert.Equal("Pin", session.Scalar("SELECT FMATERIAL FROM T_SAL_ORDERENTRY WHERE FID=4"));
            // Only Nut is left under order 1, so the dropped Bolt line was deleted from the entry
            // table.
            Assert.Equal("Nut", session.Scalar("SELECT GROUP_CONCAT(FMATERIAL) FROM T_SAL_ORDERENTRY WHERE FID=1"));
            Assert.Equal(50L, session.Scalar("SELECT FQTY FROM T_SAL_ORDER WHERE FID=1"));
        }

        [Fact]
        public void Deleting_by_form_and_by_type_takes_the_entries_too()
        {
            // Order 1 is removed by form id and order 2 by record type, and both paths also delete
            // the entry rows.
            service.Delete("SAL_ORDER", new object[] { 1 });
            service.DeleteByDataType(type, new object[] { 2 });

            // An empty query parameter loads all remaining orders, which is only SO3.
            Assert.Equal("SO3", Numbers(service.LoadByDyType(type, new QueryBuilderParemeter())));
            // Order 3 never had entry lines, so a count of 0 means rows 10 to 12 of orders 1 and 2
            // went with their heads.
            Assert.Equal(0L, session.Scalar("SELECT COUNT(*) FROM T_SAL_ORDERENTRY"));
        }

        [Fact]
        public void Bill_operations_move_the_status_or_report_why_not()
        {
            // Order 1 starts at status A and can be submitted, while order 3 starts at C and is
            // expected to fail, so the combined result reports IsSuccess false.
            IOperationResult submit = service.Submit("SAL_ORDER", "Submit", new object[] { 1, 3 });
            // The missing order 9 yields a failed entry with a message instead of an exception,
            // and the results keep the order of the given keys.
            IOperationResult audit = service.Audit("SAL_ORDER", "ignored", new object[] { 1, 2, 9 });

            Assert.Equal(new[] { true, false }, submit.OperateResult.Select(r => r.SuccessStatus));
            Assert.False(submit.IsSuccess);
            Assert.Equal(new[] { true, true, false }, audit.OperateResult.Select(r => r.SuccessStatus));
            Assert.Equal("The bill 9 does not exist.", audit.OperateResult[2].Message);
            Assert.True(service.SetBillStatus("SAL_ORDER", "Forbid", new object[] { 1 }).IsSuccess);
            // DoNothing succeeds for Print and fails for an operation named Undeclared; order 2
            // keeps its status either way.
            Assert.True(service.DoNothing(form.BusinessInfo, new object[] { 2 }, "Print").IsSuccess);
            Assert.False(service.DoNothing(form.BusinessInfo, new object[] { 2 }, "Undeclared").IsSuccess);
            // Final statuses by key: order 1 went from A through submit, audit and Forbid to D,
            // order 2 went from B to C by audit, and order 3 stayed at C after its failed submit.
            Assert.Equal("D,C,C", session.Scalar("SELECT GROUP_CONCAT(FSTATUS) FROM (SELECT FSTATUS FROM T_SAL_ORDER ORDER BY FID)"));
        }

        [Fact]
        public void Sequences_and_multi_language_texts()
        {
            // A named sequence hands out consecutive numbers: three from a fresh name give 1 to 3,
            // and the next single request continues at 4.
            Assert.Equal(new[] { 1, 2, 3 }, service.GetSequenceInt32("orders", 3));
            Assert.Equal(new[] { 4 }, service.GetSequenceInt32("orders", 1));
            // The text id found through session.Call must match the one from the direct call; an
            // empty text maps to an empty id.
            var id = (string)session.Call("BusinessData.BusinessDataService.GetResTextTranID", "保存");
            Assert.Equal(id, service.GetResTextTranID("保存"));
            Assert.Equal("", (string)session.Call("BusinessData.BusinessDataService.GetResTextTranID", ""));
            // A text for a given id and locale can be inserted once; a second text for the same id
            // and locale is refused with false.
            Assert.True(service.IsSuccInserted(new TextMulEntity { TextId = id, Lcid = 1033, Text = "Save" }));
            Assert.False(service.IsSuccInserted(new TextMulEntity { TextId = id, Lcid = 1033, Text = "Keep" }));
        }

        [Fact]
        public void Permission_checks_the_log_and_the_server_time()
        {
            session.AddUser(7, "ann", "pw");
            // Permission control is switched on in memory, and the form is saved again so that the
            // stored metadata carries the change.
            form.BusinessInfo.Form.SupportPermissionControl = 1;
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(form);
            // SAL_ORDER maps to permission object P_SAL. User 7 holds role R1 at org 100 and role
            // R2 at org 200, and only R1 has VIEW on SAL_ORDER.
            session.Sql("INSERT INTO T_SEC_OBJECTTYPEPERMISSION (FOBJECTTYPEID, FPERMISSIONOBJECTID) VALUES ('SAL_ORDER', 'P_SAL')",
                "INSERT INTO T_SEC_ROLEUSER VALUES ('R1', 7, 100), ('R2', 7, 200)", "INSERT INTO T_SEC_ROLEPERMISSION VALUES ('R1', 'SAL_ORDER', 'VIEW')");
            var order = new BusinessObject { Id = "SAL_ORDER" };

            Assert.True(service.FuncPermissionAuth(order, "VIEW").Passed);
            Assert.Equal(System.Tuple.Create(true, "P_SAL"), service.BizObjectSupportPermissionControl("SAL_ORDER"));
            // So VIEW is granted only through org 100.
            Assert.Equal(new[] { 100L }, service.GetPermissionOrg(order, "VIEW"));
            // The written description is read back from T_BAS_OPERATELOG by operation name.
            service.WriteLog(new LogObject { OperateName = "Audit", Description = "SO1", SubSystemId = "SAL" });
            Assert.Equal("SO1", session.Scalar("SELECT FDESCRIPTION FROM T_BAS_OPERATELOG WHERE FOPERATENAME='Audit'"));
            // The server time is expected as a date and a 24-hour time down to seconds, with no
            // fraction and no zone.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", service.GetServerDateTime(session.Context));
        }

        [Fact]
        public void A_query_object_and_its_rows()
        {
            var query = new QueryService(session.KDContext);
            // The field keys Id, Number and Qty map to the columns FID, FBILLNO and FQTY of the
            // head table, and @min stays a named parameter in the generated SQL.
            var para = new QueryBuilderParemeter { FormId = "SAL_ORDER", FieldKeys = "Id, Number", Filter = "Qty > @min", OrderBy = "Qty" };
            var min = new List<Kingdee.BOS.SqlParam> { new Kingdee.BOS.SqlParam("@min", Kingdee.BOS.KDDbType.String, 6) };

            Assert.Equal("SELECT FID AS Id, FBILLNO AS Number FROM T_SAL_ORDER WHERE FQTY > @min ORDER BY FQTY", query.GetQueryObject(para).Sql);
            // With @min bound to 6, SO3 (7) and SO2 (9) match, in ascending order of Qty.
            Assert.Equal(new object[] { "SO3", "SO2" }, query.GetDynamicObjectCollection(para, min).Select(r => r["Number"]));
            Assert.Equal(2, query.GetDataTable(para, min).Rows.Count);
        }
    }
}
