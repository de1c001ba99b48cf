/*
 * Tests the conversion rule service on three rules that the constructor saves for every test. R1
 * and R2 both turn SAL_ORDER into SAL_OUT, with R1 as the default and holding two field maps, and
 * R3 turns SAL_ORDER into AR_BILL. Tests look rules up by id, form pair, path and operation,
 * replace and delete them, and run a push that writes target bills and link rows through stored
 * form metadata.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.ServiceFacade.ServicesStub.Metadata;
using Xunit;

namespace Tests
{
    public class ConvertServiceTests
    {
        private readonly Session session = new Session().LogIn();
        private readonly ConvertService service;

        public ConvertServiceTests()
        {
            service = new ConvertService(session.KDContext);
            // Passing null where the replace test passes ids to remove keeps all three rules; they
            // are saved under ISV1.
            service.SaveRules(new List<ConvertRuleMetaData>
            {
                new ConvertRuleMetaData { Id = "R1", Name = "Order to delivery", SourceFormId = "SAL_ORDER", TargetFormId = "SAL_OUT", IsDefault = true,
                    FieldMaps = { new FieldMap { SourceKey = "Number", TargetKey = "SourceNumber" }, new FieldMap { SourceKey = "Qty", TargetKey = "Qty" } } },
                new ConvertRuleMetaData { Id = "R2", SourceFormId = "SAL_ORDER", TargetFormId = "SAL_OUT" },
                new ConvertRuleMetaData { Id = "R3", SourceFormId = "SAL_ORDER", TargetFormId = "AR_BILL" }
            }, null, new ISV { Id = "ISV1" });
        }

        [Fact]
        public void Rules_are_found_by_id_form_pair_path_and_operation()
        {
            // R1 exists and R9 does not.
            Assert.True(service.IsExistConvertRuleID("R1"));
            Assert.False(service.IsConvertRuleExist("R9"));
            Assert.Equal("Qty", service.GetConvertRule("R1").FieldMaps[1].TargetKey);
            // R2, the rule without field maps, still resolves at run time to its target form.
            Assert.Equal("SAL_OUT", service.GetConvertRuleByRunTime("R2", true).TargetFormId);
            Assert.Equal(new[] { "R1", "R2" }, service.GetRulesByFormId("SAL_ORDER", "SAL_OUT").Select(r => r.Id));
            Assert.Equal(3, service.GetRules().Count);
            // Three rules collapse to two distinct source-target paths, listed with AR_BILL before
            // SAL_OUT.
            Assert.Equal(new[] { "SAL_ORDER>AR_BILL", "SAL_ORDER>SAL_OUT" }, service.GetAllPaths().Select(p => p.SourceFormId + ">" + p.TargetFormId));
            // Without the extra flag, a push from SAL_ORDER lists a single target form, SAL_OUT;
            // passing false lists one entry per rule, R1 to R3.
            Assert.Equal(new[] { "SAL_OUT" }, service.GetConvertBills(FormOperationEnum.Push, "SAL_ORDER").Select(b => b.FormId));
            Assert.Equal(new[] { "R1", "R2", "R3" }, service.GetConvertBills(FormOperationEnum.Push, "SAL_ORDER", false).Select(b => b.RuleId));
            // A draw is looked up from the target side, so SAL_OUT draws through the two rules
            // that target it.
            Assert.Equal(new[] { "R1", "R2" }, service.GetConvertBills(FormOperationEnum.Draw, "SAL_OUT", false).Select(b => b.RuleId));
        }

        [Fact]
        public void Rules_are_replaced_and_deleted()
        {
            // The second argument removes R1 while R4 is added, so only R2 remains for SAL_ORDER
            // to SAL_OUT.
            service.SaveRules(new List<ConvertRuleMetaData> { new ConvertRuleMetaData { Id = "R4", SourceFormId = "PUR_ORDER", TargetFormId = "PUR_IN" } }, new[] { "R1" }, null);
            Assert.Equal(new[] { "R2" }, service.GetRulesByFormId("SAL_ORDER", "SAL_OUT").Select(r => r.Id));

            // DeleteRules removes R2 by form pair and DeleteRule removes R3 by id, leaving only
            // R4, whose id reads back in the FID column.
            service.DeleteRules("SAL_ORDER", "SAL_OUT");
            service.DeleteRule("R3");

            Assert.Equal(new object[] { "R4" }, service.GetRules().Select(r => r["FID"]));
        }

        [Fact]
        public void A_push_makes_target_bills_from_the_source_bills_as_the_rule_maps_them()
        {
            var metadata = new MetadataService(session.KDContext);
            // Forms.Make registers each form with its table and key:column pairs, so Number maps
            // to FBILLNO and SourceNumber maps to FSRCBILLNO.
            metadata.Save(Forms.Make("SAL_ORDER", "T_SAL_ORDER", "Number:FBILLNO", "Qty:FQTY"));
            metadata.Save(Forms.Make("SAL_OUT", "T_SAL_OUT", "SourceNumber:FSRCBILLNO", "Qty:FQTY"));
            // T_SAL_OUT already holds row 1, so the pushed bills get keys 2 and 3.
            session.Sql("CREATE TABLE T_SAL_ORDER (FID INTEGER PRIMARY KEY, FBILLNO, FQTY)", "CREATE TABLE T_SAL_OUT (FID INTEGER PRIMARY KEY, FSRCBILLNO, FQTY)",
                "INSERT INTO T_SAL_ORDER VALUES (1, 'SO1', 5), (2, 'SO2', 7), (3, 'SO3', 9)", "INSERT INTO T_SAL_OUT VALUES (1, 'OLD', 1)");

            var result = service.Push(new PushArgs { RuleId = "R1", SourceBillIds = new object[] { 1, 3 } });

            Assert.True(result.IsSuccess);
            // Source bills 1 and 3 become target bills 2 and 3, in the order given.
            Assert.Equal(new object[] { 2L, 3L }, result.TargetDataEntities.Select(t => t["Id"]));
            // R1 maps Number to SourceNumber and Qty to Qty, so SO1 with 5 and SO3 with 9 arrive
            // as SO1:5 and SO3:9.
            Assert.Equal("SO1:5,SO3:9", session.Scalar("SELECT GROUP_CONCAT(FSRCBILLNO || ':' || FQTY) FROM (SELECT * FROM T_SAL_OUT WHERE FID > 1 ORDER BY FID)"));
            // The push also stores one link row per bill from source key to target key, read back
            // by form pair.
            Assert.Equal(new object[] { "1>2", "3>3" }, service.GetRuleDatas("SAL_ORDER", "SAL_OUT").Select(l => l["FSOURCEID"] + ">" + l["FTARGETID"]));
            // An unknown rule id yields a failed result instead of an exception.
            Assert.False(service.Push(new PushArgs { RuleId = "R9", SourceBillIds = new object[] { 1 } }).IsSuccess);
        }
    }
}
