/*
 * Checks the client configuration service, whose answers come from server settings: a common
 * configuration string, separate lists of control plugins, login links and text and URL block
 * rules, and a version report.
 */
using System.Linq;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceFacade.KDServiceFx.BaseStructure;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Kingdee.BOS.VersionInfor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ClienterServiceTests
    {
        private readonly ClienterService service = new ClienterService(new Session().KDContext);

        [Fact]
        public void The_common_configuration_holds_the_whitelisted_settings_and_the_plugins()
        {
            string config = service.GetServerCommonConfig(ClickOnceType.Client);

            // The expected string mixes single-quoted settings with a double-quoted JSON array for
            // the plugins, and its keys must appear in exactly this order.
            Assert.Equal("{'isManagementSite':'false','DebugMode':'true','clientcontrolplugins':[{\"key\":\"Grid\",\"value\":\"Kingdee.Grid, Grid\"}],'count':'3'}", config);
        }

        [Fact]
        public void Plugins_links_and_block_rules_come_from_the_settings()
        {
            Assert.Equal("Kingdee.Grid, Grid", ((JSONObject)service.GetClientControlPlugins(ClickOnceType.Client).Single())["value"]);
            // A login link holds its title as an object keyed by locale id, and its description
            // here is an empty object.
            var link = (JSONObject)service.GetLoginExtLinks(ClickOnceType.Client).Single();
            Assert.Equal("help", link["id"]);
            Assert.Equal("帮助", ((JSONObject)link["title"])["2052"]);
            Assert.Empty((JSONObject)link["description"]);
            Assert.Equal("bad words", ((JSONObject)service.GetTextBlockRules(ClickOnceType.Client).Single())["value"]);
            Assert.Equal("Ads", ((JSONObject)service.GetUrlBlockRules(ClickOnceType.Client).Single())["key"]);
        }

        [Fact]
        public void Server_and_data_centre_versions()
        {
            // Both the site entry and the data centre entry are expected to carry the BOS assembly
            // version, under Version and VersionDesc respectively.
            JObject versions = JObject.Parse(service.GetServerVersion("any"));

            Assert.Equal(VersionBase.GetKingdeeBOSDllVer(), (string)versions["SiteVer"]["Version"]);
            Assert.Equal(VersionBase.GetKingdeeBOSDllVer(), (string)versions["DCVer"]["VersionDesc"]);
        }
    }
}
