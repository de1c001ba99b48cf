/*
 * Forwards an organization lookup by business relationship to OrganizationServiceHelper with the
 * session's application context, passing the other arguments unchanged and returning the helper's
 * object array.
 */
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.BaseData
{
    public class OrganizationService : KDBaseService
    {
        public OrganizationService(KDServiceContext context) : base(context)
        {
        }

        public object[] GetOrgByBizRelationship(long sourceOrgId,long bizRelationshipTypeId,bool isPositive,bool isOnlyDefault)
        {
            return BOS.ServiceHelper.OrganizationServiceHelper.GetOrgByBizRelationship(this.KDContext.Session.AppContext, sourceOrgId,bizRelationshipTypeId,isPositive,isOnlyDefault);
        }
    }
}
