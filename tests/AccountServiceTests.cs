/*
 * Tests the account service against data seeded for each test. It covers data-centre lists
 * filtered by category and tenant, the organisations of another data centre, login languages, the
 * captcha image with its code kept in the session, and the failure results for a missing data
 * centre. Each test instance builds the service on its own Session's KDContext, so the service,
 * the session store and the seeded tables belong together. One test needs the service running with
 * management-site settings. A lazily made second AppDomain with a rewritten config file serves it
 * once for the whole process.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.ServiceFacade.ServicesStub.Account;
using Xunit;

namespace Tests
{
    public class AccountServiceTests
    {
        private readonly Session session = new Session();
        private readonly AccountService service;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh Session and a
        /// service bound to it.
        /// </summary>
        public AccountServiceTests()
        {
            service = new AccountService(session.KDContext);
        }

        /// <summary>The host of a management site: a domain of its own, whose settings say so, with the management centre 998.</summary>
        private static readonly Lazy<int> managementSite = new Lazy<int>(() =>
        {
            // The rewritten config is written beside the test binaries, because the new domain
            // uses the same ApplicationBase.
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "managementsite.config");
            // Copies the current config, turning isManagementSite to true and ManagementDBId from
            // 999 to 998. If either exact attribute text is absent, Replace leaves it as it was.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("\"isManagementSite\" value=\"false\"", "\"isManagementSite\" value=\"true\"").Replace("\"ManagementDBId\" value=\"999\"", "\"ManagementDBId\" value=\"998\""));
            // A domain takes its configuration from its setup, so a new domain runs with the
            // changed settings while this one keeps its own for the other tests.
            AppDomain site = AppDomain.CreateDomain("management site", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            // DoCallBack's delegate returns nothing, so the port from Host.Serve crosses back
            // through the domain's data slot.
            site.DoCallBack(() => AppDomain.CurrentDomain.SetData("port", Host.Serve()));
            // Lazy runs this once, so every test that reads Value shares one site and one port.
            return (int)site.GetData("port");
        });

        [Fact]
        public void On_the_management_site_the_cp_and_srm_data_centres_come_from_its_own_service()
        {
            // The rows go into centre 998, the management centre the site was set up with. OFF is
            // enabled for both CP and SRM but then disabled, and the single expected answers show
            // that it is passed over.
            new Session("998").Sql("INSERT INTO T_BAS_DATACENTER (FID, FNUMBER, FCPENABLED, FSRMENABLED) VALUES ('CP1', '2', 1, 0), ('SRM1', '3', 0, 1), ('OFF', '1', 1, 1)",
                "UPDATE T_BAS_DATACENTER SET FENABLED = 0 WHERE FID = 'OFF'");
            // A service method is reached by URL: the type's full name, then the method, then the
            // .common.kdsvc suffix.
            string url = "http://127.0.0.1:" + managementSite.Value + "/Kingdee.BOS.ServiceFacade.ServicesStub.Account.AccountService.";

            // The POST body is empty, and the reply is the id as a JSON string, hence the escaped
            // quotes.
            Assert.Equal("\"CP1\"", new System.Net.WebClient().UploadString(url + "GetCPEnabledAcctId.common.kdsvc", ""));
            Assert.Equal("\"SRM1\"", new System.Net.WebClient().UploadString(url + "GetSRMEnabledAcctId.common.kdsvc", ""));
        }

        [Fact]
        public void The_organisations_of_another_data_centre_leave_the_session_context_alone()
        {
            session.Context.UserLocale = new CultureInfo("zh-CN");
            var other = new Session();
            other.Sql("INSERT INTO T_ORG_ORGANIZATIONS (FORGID, FNUMBER) VALUES (1, '100'), (2, '200')", "INSERT INTO T_ORG_ORGANIZATIONS_L VALUES (1, 2052, '总部'), (1, 1033, 'HQ')");

            // The names come in this session's language: zh-CN is LCID 2052, so org 1 gets its
            // 2052 name rather than HQ. Org 2 has no name row and still comes back, with a DBNull
            // name.
            DataTable orgs = service.GetOrgList(other.Context.DBId, default(DatabaseType));

            Assert.Equal(new object[] { "总部", DBNull.Value }, orgs.Rows.Cast<DataRow>().Select(r => r["FNAME"]));
            // Reading another centre leaves this session's own DBId unchanged.
            Assert.NotEqual(other.Context.DBId, session.Context.DBId);
        }

        [Fact]
        public void Data_centre_lists_by_category_and_tenant()
        {
            // A fresh tenant id makes the centre registered with it the only possible match.
            string tenant = Guid.NewGuid().ToString("N");
            var normal = new Session();
            normal.Register("FTENANTID", "'" + tenant + "'");
            var supplier = new Session();
            supplier.Register("FCATEGORY", "'Supplier'");
            var management = new Session();
            management.Register("FCATEGORY", "'Management'");
            var multiLanguage = new Session();
            multiLanguage.Register("FCATEGORY", "'MultiLanguage'");
            // This list is read as JSON through Call, taking each centre's Id.
            var multiLanguageList = session.Call("Account.AccountService.GetMultiLanguageDataCenterList").Select(d => (string)d["Id"]).ToList();

            Assert.Equal(new[] { normal.Context.DBId }, service.GetDataCenterListByTenanID(tenant, Context.DataBaseCategory.Normal).Select(d => d.Id));
            // A blank tenant of one space does not narrow the list to nothing: the normal centre
            // is still among the results.
            Assert.Contains(normal.Context.DBId, service.GetDataCenterListByTenanID(" ", Context.DataBaseCategory.Normal).Select(d => d.Id));
            Assert.Contains(normal.Context.DBId, service.GetDataCenterList().Select(d => d.Id));
            Assert.Contains(multiLanguage.Context.DBId, multiLanguageList);
            Assert.DoesNotContain(supplier.Context.DBId, multiLanguageList);
            Assert.Contains(supplier.Context.DBId, service.LoadDataCenterList(Context.DataBaseCategory.Supplier).Select(d => d.Id));
            Assert.Contains(management.Context.DBId, service.GetManagementDataCenterList().Select(d => d.Id));
            // A management centre appears only in its own list, not in the general one.
            Assert.DoesNotContain(management.Context.DBId, service.GetDataCenterList().Select(d => d.Id));
        }

        [Fact]
        public void Login_languages_skip_rows_without_a_name()
        {
            session.Register();
            // Language 1028 has no name row, so it is the one expected to be dropped.
            session.Sql("INSERT INTO T_BAS_LANGUAGE VALUES (2052), (1033), (1028)", "INSERT INTO T_BAS_LANGUAGE_L VALUES (2052, 1033, 'Chinese'), (1033, 1033, 'English')");

            var languages = service.GetDataCenterLoginLanguages(session.Context.DBId, default(DatabaseType), "en-US");

            // Names are taken in the requested en-US locale (1033), and the result is expected
            // with 1033 before 2052.
            Assert.Equal(new[] { "1033:English", "2052:Chinese" }, languages.Select(l => l.LocaleId + ":" + l.Name));
            // An id with no data centre throws a NullReferenceException, and its message contains
            // that id.
            var unknown = Assert.Throws<NullReferenceException>(() => service.GetDataCenterLoginLanguages("unlisted", default(DatabaseType), "en-US"));
            Assert.Equal("数据中心标识为unlisted，获取的上下文为空！", unknown.Message);
        }

        [Fact]
        public void Login_languages_of_the_management_and_multi_language_centres()
        {
            // Centre 999 and the multi-language centre are each cut down to one language, so
            // Single holds below.
            new Session("999").Sql("DELETE FROM T_BAS_LANGUAGE", "INSERT INTO T_BAS_LANGUAGE VALUES (2052)", "DELETE FROM T_BAS_LANGUAGE_L", "INSERT INTO T_BAS_LANGUAGE_L VALUES (2052, 2052, '简体中文')");
            new Session("multilanguage").Sql("DELETE FROM T_BAS_LANGUAGE", "INSERT INTO T_BAS_LANGUAGE VALUES (1033)", "DELETE FROM T_BAS_LANGUAGE_L", "INSERT INTO T_BAS_LANGUAGE_L VALUES (1033, 1033, 'English')");

            Assert.Equal("简体中文", service.GetManageDataCenterLoginLanguages("zh-CN").Single().Name);
            Assert.Equal(1033, service.GetMultilangDataCenterLoginLanguages("en-US").Single().LocaleId);
        }

        [Fact]
        public void The_captcha_code_is_kept_and_redrawn_when_the_session_asks()
        {
            // One call both returns the image bytes and stores the drawn code under
            // VerificationCode in the session's service store.
            byte[] first = service.GetValidationCodeImageByte();
            object code = session.Service["VerificationCode"];
            using (var image = Image.FromStream(new MemoryStream(first)))
            {
                Assert.True(image.Width > 0);
            }
            Assert.Matches("^[A-Z0-9]{4}$", (string)code);

            // The flag "0" makes the next call keep the current code; that call then clears the
            // flag.
            session.Service["IsChangeVerificationCode"] = "0";
            service.GetValidationCodeImageByte();
            Assert.Same(code, session.Service["VerificationCode"]);
            Assert.Null(session.Service["IsChangeVerificationCode"]);

            // Codes are random, so five more draws are checked for at least one that differs. The
            // Select is lazy: Assert.Contains runs it and may stop at the first differing code.
            var codes = Enumerable.Range(0, 5).Select(i => { service.GetValidationCodeImageByte(); return session.Service["VerificationCode"]; });
            Assert.Contains(codes, c => !Equals(c, code));
        }

        [Fact]
        public void The_not_exists_login_results()
        {
            Assert.Equal(LoginResultType.Failure, service.NotExistsEnabledDataCenter().LoginResultType);
            Assert.Equal(LoginResultType.Failure, service.NotExistsSRMEnabledDataCenter().LoginResultType);
        }
    }
}
