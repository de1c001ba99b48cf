// Stand-in for the host platform: the management centre's own service, which the management site loads by name
// and calls in-process. It answers as the management site's client does, from the management centre's database.
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.MC.ServiceFacade.KDServiceClient;

namespace Kingdee.BOS.MC.ServiceFacade.ServicesStub
{
    public class ManagementCenterService
    {
        /// <summary>The first data centre that the parameter picks and that is enabled for the CP portal, or null.</summary>
        public string GetCPEnabledAcctId(DCListParam param)
        {
            return new ManagementCenterServiceProxy().GetCPEnabledAcctId(param);
        }

        /// <summary>The first data centre that the parameter picks and that is enabled for SRM, or null.</summary>
        public string GetSRMEnabledAcctId(DCListParam param)
        {
            return new ManagementCenterServiceProxy().GetSRMEnabledAcctId(param);
        }
    }
}
