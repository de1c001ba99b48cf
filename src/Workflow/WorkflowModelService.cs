/*
 * Passes workflow model requests straight to WorkflowModelServiceHelper and adds the current
 * session's application context to each call. The class keeps no state and adds no checks of its
 * own.
 */
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Workflow.Authoring;
using Kingdee.BOS.Workflow.Contracts;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Workflow
{
    public class WorkflowModelService : KDBaseService
    {     
        public WorkflowModelService(KDServiceContext context) : base(context)
        { }
        public string SaveWorkflowModel(WorkflowModel wfModel)
        {
            return Kingdee.BOS.Workflow.ServiceHelper.WorkflowModelServiceHelper.SaveWorkflowModel(KDContext.Session.AppContext, wfModel);
        }

        /// <summary>
        /// Calls the same SaveWorkflowModel helper as the method above, but with its DynamicObject
        /// overload, so untyped process-definition data can be saved.
        /// </summary>
        public string SaveWorkflowProcdefData(DynamicObject wfModel)
        {
            return Kingdee.BOS.Workflow.ServiceHelper.WorkflowModelServiceHelper.SaveWorkflowModel(KDContext.Session.AppContext, wfModel);
        }

        public object GetWorkflowModelById(string wfModelId)
        {
            return Kingdee.BOS.Workflow.ServiceHelper.WorkflowModelServiceHelper.GetWorkflowModelById(KDContext.Session.AppContext, wfModelId);
        }

        /// <summary>
        /// Takes both a model id and a version id, unlike GetWorkflowModelById, which takes only
        /// the model id.
        /// </summary>
        public object GetDummyWorkflowModel(string wfModelId,string versionId)
        {
            return Kingdee.BOS.Workflow.ServiceHelper.WorkflowModelServiceHelper.GetDummyWorkflowModel(KDContext.Session.AppContext, wfModelId, versionId);
        }

        public object GetWorkflowModels()
        {
            return Kingdee.BOS.Workflow.ServiceHelper.WorkflowModelServiceHelper.GetWorkflowModels(KDContext.Session.AppContext);
        }

        /// <summary>
        /// Looks a model up by its version id alone and returns it as a DynamicObject.
        /// </summary>
        public DynamicObject GetWorkflowModelByVersion(string versionId)
        {
            return Kingdee.BOS.Workflow.ServiceHelper.WorkflowModelServiceHelper.GetWorkflowModelByVersion(KDContext.Session.AppContext, versionId);
        }

        /// <summary>
        /// Returns the note-print process templates for the given form id.
        /// </summary>
        public List<Kingdee.BOS.Workflow.Models.Template.NotePrintProcess> GetNotePrintProcessList(string formId)
        {
           return Kingdee.BOS.Workflow.ServiceHelper.WorkflowModelServiceHelper.GetNotePrintProcessList(KDContext.Session.AppContext, formId);
        }
    }
}
