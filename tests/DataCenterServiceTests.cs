/*
 * Tests the data centre service, where each Session gives a data centre context and Register lists
 * it in the management centre, whose context id is 999. Product info and versions are set in the
 * data centre and mirrored to the management centre's T_BAS_DATACENTER. Lookups by number, id,
 * category and tenant read that listing, and registration and unique codes are checked against the
 * data they come from.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.VersionInfor;
using Xunit;
using DataCenterService = Kingdee.BOS.ServiceFacade.ServicesStub.DataCenterService;

namespace Tests
{
    public class DataCenterServiceTests
    {
        private readonly Session session = new Session();
        private readonly DataCenterService service;

        public DataCenterServiceTests()
        {
            service = new DataCenterService(session.KDContext);
        }

        [Fact]
        public void Product_info_is_set_in_the_data_centre_and_synced_to_the_management_centre()
        {
            session.Register();

            // 7.5 is written as the based version of the data centre, and the published version is
            // expected to be the BOS assembly version.
            var result = service.SetDataCenterProductInfo(new Version(7, 5));

            Assert.True(result.Successful);
            Assert.Equal("数据中心版本信息设置成功！", result.Message);
            var info = service.GetDataCenterProductInfo();
            Assert.Equal("7.5", info.DataCenterBasedBOSVersion);
            Assert.Equal(VersionBase.GetKingdeeBOSDllVer(), info.PublishedBOSVersion);
            // A Session on id 999 reads the management centre, where the listing row of this data
            // centre now holds 7.5.
            Assert.Equal("7.5", new Session("999").Scalar("SELECT FBASEDBOSVERSION FROM T_BAS_DATACENTER WHERE FID='" + session.Context.DBId + "'"));
        }

        [Fact]
        public void Product_info_of_an_unlisted_data_centre_is_set_but_not_synced()
        {
            // This data centre was never registered, so the sync fails: Successful is false, but
            // the message still starts with the local success text, and a null version reads back
            // as 0.0.
            var result = service.SetDataCenterProductInfo(null);

            Assert.False(result.Successful);
            Assert.StartsWith("数据中心版本信息设置成功！", result.Message);
            Assert.Equal("0.0", service.GetDataCenterProductInfo().DataCenterBasedBOSVersion);
        }

        [Fact]
        public void Versions_and_an_upgrade_to_the_published_version()
        {
            // Registers the data centre with FVERSION preset to 1.0.
            session.Register("FVERSION", "'1.0'");

            Assert.Equal("1.0", service.GetDataCenterVersion(session.Context));
            Assert.Equal("1.0", service.GetDataCenterVersionInfo(session.Context.DBId).Version);

            // Upgrading raises the listed version to the BOS assembly version, while an id with no
            // listing fails.
            Assert.True(service.UpgradeDataCenter(session.Context.DBId).Successful);
            Assert.False(service.UpgradeDataCenter("unlisted").Successful);

            Assert.Equal(VersionBase.GetKingdeeBOSDllVer(), service.GetDataCenterVersionInfo(session.Context.DBId).Version);
        }

        [Fact]
        public void Contexts_by_number_and_id_and_of_the_management_centre()
        {
            session.Register();
            // Sets the number of the listing to N- plus the id, so the lookup by number has a
            // known value.
            Session.Management("UPDATE T_BAS_DATACENTER SET FNUMBER='N-" + session.Context.DBId + "' WHERE FID='" + session.Context.DBId + "'");

            Assert.Equal(session.Context.DBId, service.GetDataCenterContextByNum("N-" + session.Context.DBId).DBId);
            Assert.Equal(session.Context.DBId, service.GetDataCenterContextByID(session.Context.DBId).DBId);
            // An unknown id yields null instead of an exception.
            Assert.Null(service.GetDataCenterContextByID("unlisted"));
            Assert.Equal("999", service.GetManagementDataCenterContext().DBId);
        }

        [Fact]
        public void The_enabled_data_centres_of_a_category_and_tenant()
        {
            // A fresh tenant id keeps data centres registered by other tests out of the
            // tenant-filtered list.
            string tenant = Guid.NewGuid().ToString("N");
            var mine = new Session();
            // Three data centres share the tenant: an enabled Supplier, a disabled Supplier and a
            // Normal one. Only the first should be returned.
            mine.Register("FCATEGORY, FTENANTID", "'Supplier', '" + tenant + "'");
            new Session().Register("FCATEGORY, FTENANTID, FENABLED", "'Supplier', '" + tenant + "', 0");
            new Session().Register("FCATEGORY, FTENANTID", "'Normal', '" + tenant + "'");

            var list = service.GetDataCentersFromMC("", Context.DataBaseCategory.Supplier, tenant);

            Assert.Equal(new[] { mine.Context.DBId }, list.Select(d => d.Id));
            // Without a tenant, the list holds at least this data centre, so Contains is used
            // instead of an exact match.
            Assert.Contains(mine.Context.DBId, service.GetDataCentersFromMC("", Context.DataBaseCategory.Supplier).Select(d => d.Id));
        }

        [Fact]
        public void Registration_and_unique_codes_follow_the_data()
        {
            session.Register();
            var other = new Session();
            other.Register();

            string code = service.GetUserRegistrationCode(session.Context);
            // The code is five groups of four upper-case hex digits joined by hyphens, and it
            // differs between data centres.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", code);
            Assert.NotEqual(code, service.GetUserRegistrationCode(other.Context));
            // URLs that differ only in case, in the default port 80 or in a trailing slash give
            // the same code, while a different host gives another.
            Assert.Equal(service.GetSoftwareUniqueCodeByUrl("http://Server:80/k3cloud/"), service.GetSoftwareUniqueCodeByUrl("http://server/K3Cloud"));
            Assert.NotEqual(service.GetSoftwareUniqueCodeByUrl("http://server/k3cloud"), service.GetSoftwareUniqueCodeByUrl("http://other/k3cloud"));
        }

        [Fact]
        public void The_management_site_url_stays_as_set_when_its_host_resolves_only_to_loopback()
        {
            Assert.Equal("http://localhost:8090/", service.GetMrgUrl());
        }
    }
}
