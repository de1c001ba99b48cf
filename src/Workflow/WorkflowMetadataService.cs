/*
 * Reads a domain model by id and, from it, the element group whose id is VARIABLE_GROUPID.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.ElementMetadata;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Workflow
{
    public class WorkflowMetadataService : KDBaseService
    {
        private const int WORKFLOW_DOMAINMODELID = 300;
        private const int VARIABLE_GROUPID = 18;

        public WorkflowMetadataService(KDServiceContext context)
            : base(context)
        {
        }

        public DomainModel GetWorkflowDomainModel(int domainId)
        {
            // Requests a single id and returns the first model of the returned list.
            return MetaDataServiceHelper.GetDomainModelList(KDContext.Session.AppContext, new List<int> { domainId })[0];
        }

        public ElementGroup GetVariableGroup(int domainId)
        {
            DomainModel model = GetWorkflowDomainModel(domainId);
            // Returns null when the model has no group with that id.
            return model.ElementGroups.FirstOrDefault(n => n.Id == VARIABLE_GROUPID);
        }
    }
}
