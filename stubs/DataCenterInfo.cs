// Stand-in for the host platform: the data-centre types (the list entries, list parameters, version
// and product info, languages), the service entities that carry results to the client, and the
// management site's client proxy, which the stand-in answers from the management centre's database.
using System.Collections.Generic;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.DataCenterInfo
{
    public class DataCenter
    {
        public string Id { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }
    }

    /// <summary>Which data centres a list asks for: a category, and a tenant, id or site host when given.</summary>
    public class DCListParam
    {
        public DCListParam(Context.DataBaseCategory category, string tenantId, string dataCenterId, string host, bool onlyThisHost = false)
        {
            Category = category;
            TenantId = tenantId;
            DataCenterId = dataCenterId;
            Host = host;
            OnlyThisHost = onlyThisHost;
        }

        public Context.DataBaseCategory Category { get; private set; }

        public string TenantId { get; private set; }

        public string DataCenterId { get; private set; }

        public string Host { get; private set; }

        public bool OnlyThisHost { get; private set; }
    }

    public class DCVersionInfo
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string PublishedVersion { get; set; }
    }

    public interface IUpgradeDataCenter
    {
        string Id { get; }
    }

    public class BusinessDataCenterInfo : IUpgradeDataCenter
    {
        public string Id { get; set; }
    }

    public class LanguageInfo
    {
        public LanguageInfo(int localeId, string name)
        {
            LocaleId = localeId;
            Name = name;
        }

        public int LocaleId { get; private set; }

        public string Name { get; private set; }
    }
}

namespace Kingdee.BOS.Core.DataCenter
{
    /// <summary>A data centre's product info; its based platform version is set as CurrentAccountBasedBOSVersion.</summary>
    public class DataCenterProductInfo
    {
        public string AccountType { get; set; }

        public string CurrentAccountBasedBOSVersion { get; set; }

        public string DataCenterBasedBOSVersion
        {
            get { return CurrentAccountBasedBOSVersion; }
        }

        public string PublishedBOSVersion { get; set; }
    }
}

namespace Kingdee.BOS.ServiceFacade.KDServiceEntity
{
    public class DataCenterProductInfo
    {
        public string AccountType { get; set; }

        public string DataCenterBasedBOSVersion { get; set; }

        public string PublishedBOSVersion { get; set; }
    }

    public class ResultInfo
    {
        public ResultInfo(string message, bool successful)
        {
            Message = message;
            Successful = successful;
        }

        public string Message { get; set; }

        public bool Successful { get; set; }
    }

    public class ServerVersion
    {
        public SiteVersion SiteVer { get; set; }

        public DCVersion DCVer { get; set; }
    }

    public class SiteVersion
    {
        public string Version { get; set; }

        public string VersionDesc { get; set; }
    }

    public class DCVersion
    {
        public string Version { get; set; }

        public string VersionDesc { get; set; }
    }
}

namespace Kingdee.BOS.MC.ServiceFacade.KDServiceClient
{
    /// <summary>The management site's client. The stand-in calls no server: it reads the management centre's list.</summary>
    public class ManagementCenterServiceProxy
    {
        public string HostURL { get; set; }

        public List<DataCenter> GetDataCenterListForSite(DCListParam param)
        {
            return DataCenterService.GetDataCenters(param);
        }

        /// <summary>The first data centre that the parameter picks and that is enabled for the CP portal, or null.</summary>
        public string GetCPEnabledAcctId(DCListParam param)
        {
            List<DataCenter> list = DataCenterService.GetDataCenters(param, "FCPENABLED");
            return list.Count == 0 ? null : list[0].Id;
        }

        public string GetSRMEnabledAcctId(DCListParam param)
        {
            List<DataCenter> list = DataCenterService.GetDataCenters(param, "FSRMENABLED");
            return list.Count == 0 ? null : list[0].Id;
        }
    }
}
