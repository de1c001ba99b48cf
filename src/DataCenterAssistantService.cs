/*
 * Reports two values from the current KDConfiguration on every call: whether this site is the
 * management site, and the management site's URL.
 */
using Kingdee.BOS.ServiceFacade.KDServiceFx;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    public class DataCenterAssistantService : KDBaseService
    {
        public DataCenterAssistantService(KDServiceContext context) : base(context)
        {

        }

        public bool CheckIsManagementSite()
        {
            return KDConfiguration.Current.IsManagementSite;
        }

        public string GetManagementSiteUrl()
        {
            return KDConfiguration.Current.ManagementSiteUrl;
        }
    }
}
