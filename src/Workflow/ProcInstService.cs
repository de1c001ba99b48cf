/*
 * Exposes one workflow query. It passes the caller's context, form id and bill id unchanged to the
 * process-management helper and returns that helper's list of e-signature records.
 */
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Workflow.ServiceHelper;
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Workflow
{
    public class ProcInstService : KDBaseService
    {
        public ProcInstService(KDServiceContext context) : base(context)
        {
        }

        public List<ESignatureInfo> GetPrcESignaturesByBillId(Context ctx, string formId, string billId)
        {
            return ProcManageServiceHelper.GetPrcESignaturesByBillId(ctx, formId, billId);
        }
    }
}
