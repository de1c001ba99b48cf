/*
 * Returns the business flow domain model by delegating to the general metadata service under the
 * same service context.
 */
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.ImportAndExport;
using Kingdee.BOS.Core.Metadata.ElementMetadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.BusinessFlow
{
    public class MetadataService : KDBaseService
    {
        private const int BUSINESSFLOW_DOMAINMODELID = 770;
        private const int VARIABLE_GROUPID = 18;
        public MetadataService(KDServiceContext context)
            : base(context)
        {
        }
        public Core.Metadata.ElementMetadata.DomainModel GetDomainModel()
        {
            var meta = new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(this.KDContext);
            // Requests a list for the single id BUSINESSFLOW_DOMAINMODELID and returns the first
            // element of the result.
            return meta.GetDomainModeList(new List<int>() { BUSINESSFLOW_DOMAINMODELID })[0];
        }
    }
}
