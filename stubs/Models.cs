// Stand-in for the host platform: business-flow and workflow models (kept with every saved version in
// T_BF_MODEL / T_BF_MODELVERSION and T_WF_MODEL / T_WF_MODELVERSION), the metadata health check (a
// background task, in memory, that compares each form's metadata with its tables), and the mobile form
// engine's metadata service.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using Kingdee.BOS.Core.BosCheck;
using Kingdee.BOS.Core.BosCheck.Dto;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.Authoring;
using Kingdee.BOS.Workflow.Models.Template;

namespace Kingdee.BOS.Core.BusinessFlow.Extend
{
    /// <summary>A business flow: the conversion rules it runs through.</summary>
    public class BusinessflowModel
    {
        public BusinessflowModel()
        {
            RuleIds = new List<string>();
        }

        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement("Rule")]
        public List<string> RuleIds { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Authoring
{
    /// <summary>A workflow of a form.</summary>
    public class WorkflowModel
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string FormId { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.Template
{
    public class NotePrintProcess
    {
        public string ProcessId { get; set; }

        public string Name { get; set; }
    }
}

namespace Kingdee.BOS.Core.BosCheck
{
    /// <summary>Which forms a check covers: all that have metadata when none is given.</summary>
    public class MetadataCheckSettings
    {
        public List<string> FormIds { get; set; }
    }
}

namespace Kingdee.BOS.Core.BosCheck.Dto
{
    public class ResponseDto
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public string TaskId { get; set; }
    }

    public class BosCheckResultResponseDto
    {
        public string TaskId { get; set; }

        public int Progress { get; set; }

        public string Status { get; set; }

        /// <summary>Why the check failed.</summary>
        public string Message { get; set; }

        /// <summary>The number of findings, by result type.</summary>
        public Dictionary<string, int> ResultCounts { get; set; }
    }

    public class BosCheckResultDetailResponseDto
    {
        public string TaskId { get; set; }

        public List<CheckResultDetail> Details { get; set; }
    }

    /// <summary>A finding: a table (ResultType "Table") or a column ("Column") that a form's metadata names and the database lacks.</summary>
    public class CheckResultDetail
    {
        public string Id { get; set; }

        public string EntryId { get; set; }

        public string ResultType { get; set; }

        public string Message { get; set; }

        public bool Repaired { get; set; }
    }

    public class AutoRepairResponseDto
    {
        public bool Success { get; set; }

        public int RepairedCount { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    /// <summary>Models kept by id with every saved version (a new version id a save), in the tables of a prefix.</summary>
    internal static class VersionedModels
    {
        internal static string Save(Context ctx, string prefix, string id, string name, string formId, string xml)
        {
            string version = Guid.NewGuid().ToString("N");
            var values = new[]
            {
                new SqlParam("@id", KDDbType.String, id), new SqlParam("@name", KDDbType.String, name), new SqlParam("@form", KDDbType.String, formId),
                new SqlParam("@version", KDDbType.String, version), new SqlParam("@xml", KDDbType.String, xml)
            };
            HostDb.Execute(ctx, "DELETE FROM " + prefix + "_MODEL WHERE FID=@id", values);
            HostDb.Execute(ctx, "INSERT INTO " + prefix + "_MODEL (FID, FNAME, FFORMID, FVERSIONID, FKERNELXML) VALUES (@id, @name, @form, @version, @xml)", values);
            HostDb.Execute(ctx, "INSERT INTO " + prefix + "_MODELVERSION (FVERSIONID, FMODELID, FKERNELXML) VALUES (@version, @id, @xml)", values);
            return version;
        }

        internal static List<string> Xml(Context ctx, string sql, params string[] values)
        {
            return HostDb.Query(ctx, sql, values.Select((v, i) => new SqlParam("@p" + i, KDDbType.String, v))).Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
        }
    }

    public static class BusinessFlowServiceHelper
    {
        /// <summary>A message for each rule of the flow that does not exist.</summary>
        public static string[] ValidateConvert(Context ctx, BusinessflowModel bfModel)
        {
            return bfModel.RuleIds.Where(id => !ConvertServiceHelper.IsConvertRuleExist(ctx, id))
                .Select(id => string.Format("The conversion rule {0} does not exist.", id)).ToArray();
        }

        /// <summary>Keeps the model (a new one gets an id) and answers the id of the version saved.</summary>
        public static string SaveModel(Context ctx, BusinessflowModel bfModel)
        {
            if (string.IsNullOrEmpty(bfModel.Id)) bfModel.Id = Guid.NewGuid().ToString("N");
            return VersionedModels.Save(ctx, "T_BF", bfModel.Id, bfModel.Name, null, MetaDataServiceHelper.ToXml(bfModel));
        }

        public static BusinessflowModel GetModelById(Context ctx, string modelId)
        {
            return VersionedModels.Xml(ctx, "SELECT FKERNELXML FROM T_BF_MODEL WHERE FID=@p0", modelId).Select(MetaDataServiceHelper.FromXml<BusinessflowModel>).FirstOrDefault();
        }

        public static BusinessflowModel GetDummyModel(Context ctx, string modelId, string versionId)
        {
            return VersionedModels.Xml(ctx, "SELECT FKERNELXML FROM T_BF_MODELVERSION WHERE FMODELID=@p0 AND FVERSIONID=@p1", modelId, versionId)
                .Select(MetaDataServiceHelper.FromXml<BusinessflowModel>).FirstOrDefault();
        }
    }
}

namespace Kingdee.BOS.Workflow.ServiceHelper
{
    public static class WorkflowModelServiceHelper
    {
        /// <summary>Keeps the model (a new one gets an id) and answers the id of the version saved.</summary>
        public static string SaveWorkflowModel(Context ctx, WorkflowModel wfModel)
        {
            if (string.IsNullOrEmpty(wfModel.Id)) wfModel.Id = Guid.NewGuid().ToString("N");
            return VersionedModels.Save(ctx, "T_WF", wfModel.Id, wfModel.Name, wfModel.FormId, MetaDataServiceHelper.ToXml(wfModel));
        }

        /// <summary>The procedure's data: its Id, Name and FormId.</summary>
        public static string SaveWorkflowModel(Context ctx, DynamicObject wfModel)
        {
            return SaveWorkflowModel(ctx, new WorkflowModel { Id = wfModel["Id"] as string, Name = wfModel["Name"] as string, FormId = wfModel["FormId"] as string });
        }

        public static object GetWorkflowModelById(Context ctx, string wfModelId)
        {
            return Models(ctx, "SELECT FKERNELXML FROM T_WF_MODEL WHERE FID=@p0", wfModelId).FirstOrDefault();
        }

        public static object GetDummyWorkflowModel(Context ctx, string wfModelId, string versionId)
        {
            return Models(ctx, "SELECT FKERNELXML FROM T_WF_MODELVERSION WHERE FMODELID=@p0 AND FVERSIONID=@p1", wfModelId, versionId).FirstOrDefault();
        }

        public static object GetWorkflowModels(Context ctx)
        {
            return Models(ctx, "SELECT FKERNELXML FROM T_WF_MODEL ORDER BY FID");
        }

        /// <summary>The version's model as a record: its Id, Name, FormId and VersionId.</summary>
        public static DynamicObject GetWorkflowModelByVersion(Context ctx, string versionId)
        {
            WorkflowModel model = Models(ctx, "SELECT FKERNELXML FROM T_WF_MODELVERSION WHERE FVERSIONID=@p0", versionId).FirstOrDefault();
            if (model == null) return null;
            var record = new DynamicObject();
            record["Id"] = model.Id;
            record["Name"] = model.Name;
            record["FormId"] = model.FormId;
            record["VersionId"] = versionId;
            return record;
        }

        /// <summary>The workflows of the form, as the processes whose notes print with it.</summary>
        public static List<NotePrintProcess> GetNotePrintProcessList(Context ctx, string formId)
        {
            return HostDb.Query(ctx, "SELECT FID, FNAME FROM T_WF_MODEL WHERE FFORMID=@form ORDER BY FID", new[] { new SqlParam("@form", KDDbType.String, formId) }).Rows.Cast<DataRow>()
                .Select(r => new NotePrintProcess { ProcessId = (string)r[0], Name = r[1] as string }).ToList();
        }

        private static List<WorkflowModel> Models(Context ctx, string sql, params string[] values)
        {
            return VersionedModels.Xml(ctx, sql, values).Select(MetaDataServiceHelper.FromXml<WorkflowModel>).ToList();
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetadataCheckServiceHelper
    {
        private class CheckTask
        {
            public Context Context;
            public volatile bool Stopped;
            public volatile int Progress;
            public volatile string Error;
            public readonly List<CheckResultDetail> Details = new List<CheckResultDetail>();
        }

        private static readonly Dictionary<string, CheckTask> tasks = new Dictionary<string, CheckTask>();

        /// <summary>Starts comparing each form's entities (those with a table) and fields with the database's tables and columns, in the background.</summary>
        public static ResponseDto BeginCheck(Context ctx, MetadataCheckSettings checkSettings)
        {
            List<string> forms = checkSettings.FormIds != null && checkSettings.FormIds.Count > 0 ? checkSettings.FormIds
                : VersionedModels.Xml(ctx, "SELECT FID FROM T_META_OBJECTTYPE WHERE FKERNELXML IS NOT NULL ORDER BY FID");
            var task = new CheckTask { Context = ctx };
            string taskId = Guid.NewGuid().ToString("N");
            lock (tasks) tasks[taskId] = task;
            MainWorker.QuequeTask(() =>
            {
                for (int i = 0; i < forms.Count && !task.Stopped; i++)
                {
                    var form = MetaDataServiceHelper.Load(ctx, forms[i], "", true) as FormMetadata;
                    foreach (Entity entity in form == null ? new List<Entity>() : form.BusinessInfo.Entities.Where(e => !string.IsNullOrEmpty(e.TableName)))
                    {
                        List<string> columns = HostDb.Query(ctx, "PRAGMA table_info(" + entity.TableName + ")").Rows.Cast<DataRow>().Select(r => Convert.ToString(r["name"])).ToList();
                        IEnumerable<string> missing = columns.Count == 0 ? new[] { entity.TableName }
                            : entity.Fields.Select(f => f.FieldName).Where(f => !columns.Contains(f, StringComparer.OrdinalIgnoreCase));
                        lock (task.Details)
                        {
                            task.Details.AddRange(missing.Select(name => new CheckResultDetail
                            {
                                Id = Guid.NewGuid().ToString("N"), EntryId = forms[i], ResultType = columns.Count == 0 ? "Table" : "Column",
                                Message = string.Format("{0} of {1} is missing from the database.", name, forms[i])
                            }));
                        }
                    }
                    task.Progress = 100 * (i + 1) / forms.Count;
                }
                task.Progress = 100;
            }, result => task.Error = result.Exception == null ? null : result.Exception.Message);
            return new ResponseDto { Success = true, Message = "", TaskId = taskId };
        }

        public static ResponseDto StopCheck(Context ctx, string taskId)
        {
            CheckTask task = Task(taskId);
            if (task == null) return new ResponseDto { Success = false, Message = "The task does not exist.", TaskId = taskId };
            task.Stopped = true;
            return new ResponseDto { Success = true, Message = "", TaskId = taskId };
        }

        public static BosCheckResultResponseDto GetTaskProgress(Context ctx, string taskId, string[] checkResultTypes)
        {
            CheckTask task = Task(taskId);
            return new BosCheckResultResponseDto
            {
                TaskId = taskId,
                Progress = task.Progress,
                Status = task.Error != null ? "Failed" : task.Progress == 100 ? "Completed" : task.Stopped ? "Stopped" : "Running",
                Message = task.Error,
                ResultCounts = Details(task, "", checkResultTypes).GroupBy(d => d.ResultType).ToDictionary(g => g.Key, g => g.Count())
            };
        }

        public static BosCheckResultDetailResponseDto GetCheckResultDetail(Context ctx, string taskId, string taskEntryId, string[] checkResultTypes)
        {
            return new BosCheckResultDetailResponseDto { TaskId = taskId, Details = Details(Task(taskId), taskEntryId, checkResultTypes) };
        }

        /// <summary>Alters the tables of the forms that the findings (all, when none is given) belong to.</summary>
        public static AutoRepairResponseDto AutoRepair(Context ctx, string taskId, string[] taskDetailIds)
        {
            List<CheckResultDetail> details = Details(Task(taskId), "", null).Where(d => !d.Repaired && (taskDetailIds == null || taskDetailIds.Contains(d.Id))).ToList();
            bool altered = DataCenterService.AlterTableByMetas(ctx, details.Select(d => d.EntryId).Distinct().ToList());
            details.ForEach(d => d.Repaired = altered);
            return new AutoRepairResponseDto { Success = altered, RepairedCount = altered ? details.Count : 0 };
        }

        private static CheckTask Task(string taskId)
        {
            lock (tasks)
            {
                CheckTask task;
                return tasks.TryGetValue(taskId, out task) ? task : null;
            }
        }

        private static List<CheckResultDetail> Details(CheckTask task, string entryId, string[] types)
        {
            lock (task.Details)
            {
                return task.Details.Where(d => (string.IsNullOrEmpty(entryId) || d.EntryId == entryId) && (types == null || types.Contains(d.ResultType))).ToList();
            }
        }
    }
}

namespace Kingdee.BOS.Mobile.Web
{
    /// <summary>The mobile form engine's metadata: a form's fields as the controls of one page.</summary>
    public class MobileDynamicFormMetaDataService : Kingdee.BOS.Web.DynamicForm.DynamicFormMetaDataService
    {
        public JSONObject GetFormMetaData4Preview(string layoutId, string parameters)
        {
            JSONObject form = Head();
            form["Controls"] = Fields(Metadata.BusinessInfo.Entities.SelectMany(e => e.Fields));
            return form;
        }
    }
}
