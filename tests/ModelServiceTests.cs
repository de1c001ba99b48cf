/*
 * Runs the business-flow, workflow and metadata-check services against a logged-in session. The
 * constructor seeds two domain models, 770 and 300, with element groups on 300 only. Flow and
 * workflow models are saved more than once, so both the latest and an earlier version can be read
 * back by the version id a save returns. The metadata check runs as a background task: it is
 * started by one call, polled by task id, then queried, repaired and stopped with that same id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Kingdee.BOS.Core.BosCheck;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Kingdee.BOS.ServiceFacade.ServicesStub.BusinessFlow;
using Kingdee.BOS.ServiceFacade.ServicesStub.Workflow;
using Kingdee.BOS.Workflow.Authoring;
using Kingdee.BOS.Workflow.Models.Template;
using Newtonsoft.Json.Linq;
using Xunit;
using FlowMetadataService = Kingdee.BOS.ServiceFacade.ServicesStub.BusinessFlow.MetadataService;

namespace Tests
{
    /// <summary>Business-flow and workflow models, their domain models, and the metadata check.</summary>
    public class ModelServiceTests
    {
        private readonly Session session = new Session().LogIn();

        public ModelServiceTests()
        {
            // Model 770 gets no element groups, which is why its variable group comes back null
            // below.
            session.Sql("INSERT INTO T_META_DOMAINMODEL VALUES (770, 'Business flow', NULL, NULL), (300, 'Workflow', NULL, NULL)",
                "INSERT INTO T_META_ELEMENTGROUP VALUES (300, 17, 'Actions'), (300, 18, 'Variables')");
        }

        [Fact]
        public void The_business_flow_and_workflow_domain_models()
        {
            var workflow = new WorkflowMetadataService(session.KDContext);

            Assert.Equal("Business flow", new FlowMetadataService(session.KDContext).GetDomainModel().Name);
            Assert.Equal("Workflow", workflow.GetWorkflowDomainModel(300).Name);
            // Variables is returned even though Actions was inserted first for the same model.
            Assert.Equal("Variables", workflow.GetVariableGroup(300).Name);
            Assert.Null(workflow.GetVariableGroup(770));
        }

        [Fact]
        public void Flow_models_are_validated_saved_and_loaded_by_id_version_and_list()
        {
            var service = new ModelService(session.KDContext);
            // The flow references rule R1, which is seeded next along with one write-back row, so
            // the first validation finds nothing wrong.
            var model = new BusinessflowModel { Name = "Sales", RuleIds = { "R1" } };
            session.Sql("INSERT INTO T_META_CONVERTRULE (FID, FSOURCEFORMID, FTARGETFORMID) VALUES ('R1', 'A', 'B')", "INSERT INTO T_BF_WRITEBACK VALUES ('W1', 'Qty', 'A', 'B')");

            Assert.Empty(service.ValidateConvert(model));
            string first = service.SaveModel(model);
            // R9 has no rule row, yet the second save still goes through and returns a new version
            // id.
            model.RuleIds.Add("R9");
            string second = service.SaveModel(model);

            // Validation reports each unknown rule id with this exact text.
            Assert.Equal(new[] { "The conversion rule R9 does not exist." }, service.ValidateConvert(model));
            Assert.Equal(2, service.GetModelById(model.Id).RuleIds.Count);
            // The first version id loads the flow as it was, with one rule, while GetModelById
            // returns the latest two.
            Assert.Single(service.GetDummyModel(model.Id, first).RuleIds);
            // The model list holds one row for the flow, carrying its latest version id.
            Assert.Equal(new object[] { second }, service.GetModels().Select(m => m["VersionId"]));
            Assert.Equal("Qty", service.GetWriteBackModels().Single()["Name"]);
        }

        [Fact]
        public void Workflow_models_and_procedure_data_are_saved_and_loaded()
        {
            var service = new WorkflowModelService(session.KDContext);
            var model = new WorkflowModel { Name = "Approve", FormId = "SAL_ORDER" };
            string first = service.SaveWorkflowModel(model);
            model.Name = "Approve twice";
            service.SaveWorkflowModel(model);
            // Saves a procedure through the remote call path from an anonymous object; the
            // returned string is used as its version id.
            var procedure = (string)session.Call("Workflow.WorkflowModelService.SaveWorkflowProcdefData", new { Id = "P2", Name = "Pay", FormId = "AP_BILL" });

            Assert.Equal("Approve twice", ((WorkflowModel)service.GetWorkflowModelById(model.Id)).Name);
            // The first version id loads the model with its original name.
            Assert.Equal("Approve", ((WorkflowModel)service.GetDummyWorkflowModel(model.Id, first)).Name);
            // Both the workflow model and the procedure P2 are listed.
            Assert.Equal(2, ((List<WorkflowModel>)service.GetWorkflowModels()).Count);
            Assert.Equal("AP_BILL", service.GetWorkflowModelByVersion(procedure)["FormId"]);
            // Only the model bound to SAL_ORDER is listed, under its latest name.
            Assert.Equal(new[] { "Approve twice" }, service.GetNotePrintProcessList("SAL_ORDER").Select(p => p.Name));
        }

        [Fact]
        public void A_metadata_check_finds_missing_tables_and_columns_and_repairs_them()
        {
            // The form expects column FBILLNO, but the table is created with only FID, leaving one
            // missing column.
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(Forms.Make("SAL_ORDER", "T_SAL_ORDER", "Number:FBILLNO"));
            session.Sql("CREATE TABLE T_SAL_ORDER (FID)");
            var service = new MetadataCheckService(session.KDContext);

            // Polls up to 50 times at 100 ms intervals, about five seconds, while the status is
            // Running. It then returns the status and message joined by a colon, for example
            // "Completed:" when the message is empty.
            System.Func<string, string> finish = id =>
            {
                var progress = service.GetTaskProgress(id);
                for (int i = 0; i < 50 && progress.Status == "Running"; i++, progress = service.GetTaskProgress(id)) Thread.Sleep(100);
                return progress.Status + ":" + progress.Message;
            };

            // The first check is started through the remote call path with empty settings.
            var task = (string)session.Call("MetadataCheckService.BeginCheck", new JObject())["TaskId"];

            Assert.Equal("Completed:", finish(task));
            Assert.Equal(1, service.GetTaskProgress(task, new[] { "Column" }).ResultCounts["Column"]);
            Assert.Equal("SAL_ORDER", service.GetCheckResultDetail(task, "SAL_ORDER").Details.Single().EntryId);
            // Repair adds the missing column, so the select on FBILLNO then runs and gives null on
            // the empty table.
            Assert.Equal(1, service.AutoRepair(task).RepairedCount);
            Assert.Null(session.Scalar("SELECT FBILLNO FROM T_SAL_ORDER"));
            // Stopping a finished task reports success; an unknown id does not.
            Assert.True(service.StopCheck(task).Success);
            Assert.False(service.StopCheck("none").Success);
            // A form whose table name contains a semicolon makes a check limited to that form end
            // in Failed.
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(Forms.Make("BAD", "T;BAD", "Number:FBILLNO"));
            Assert.StartsWith("Failed:", finish(service.BeginCheck(new MetadataCheckSettings { FormIds = new List<string> { "BAD" } }).TaskId));
        }
    }
}
