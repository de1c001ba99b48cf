/*
 * Checks the app-start verification service over HTTP through the example host. Each test builds a
 * JSON packet whose customArgs query string names an origin type, a data centre and credentials.
 * It posts the packet to the Verify method and checks the result's type, message, exit behaviour
 * and callbacks. The constructor registers a fresh data centre with two users, and Start prefixes
 * every packet with the origin type and that data centre's id. The last test calls the default
 * plug-in's parser directly, to show how the entry page URL's query overrides customArgs and how
 * values are decoded.
 */
using System.Net;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerify;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class StartAppVerifyTests
    {
        /// <summary>
        /// The message expected once the credentials have passed and the licence check then refuses
        /// the login. The tests read it as proof that the user name and password were accepted.
        /// </summary>
        private const string Licence = "No feature licence: the stand-in's licence check refuses every login.";
        /// <summary>
        /// The message expected when the credentials do not match a user of the data centre.
        /// </summary>
        private const string Wrong = "The user name or the password is wrong.";
        /// <summary>
        /// Each test instance gets its own data centre with a new id, so users and tickets never
        /// clash between tests.
        /// </summary>
        private readonly Session dataCentre = new Session();

        public StartAppVerifyTests()
        {
            // Listing the data centre in the management centre lets a start find it by id and by
            // its registered name "DC <id>".
            dataCentre.Register();
            dataCentre.AddUser(1, "ann", "pw");
            dataCentre.AddUser(2, "demo", "888888");
        }

        /// <summary>
        /// Builds the packet Verify takes. customArgs holds the query-style fields, and
        /// EntryPageUrl, when given, is a page URL whose own query also feeds the parser. A null
        /// entryPageUrl is written as JSON null.
        /// </summary>
        private static string Args(string customArgs, string entryPageUrl = null)
        {
            return new JObject { ["customArgs"] = customArgs, ["EntryPageUrl"] = entryPageUrl }.ToString();
        }

        private static StartAppResult Verify(string argsStr)
        {
            string text;
            // The service method takes a single string argument, so the packet is wrapped in a
            // one-element JSON array. A non-OK status fails the test before the body is
            // deserialized.
            Assert.Equal(HttpStatusCode.OK, Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.StartAppVerifySerivce.Verify", JsonConvert.SerializeObject(new[] { argsStr }), out text));
            return JsonConvert.DeserializeObject<StartAppResult>(text);
        }

        private StartAppResult Start(string origin, string fields, string entryPageUrl = null)
        {
            // The fields are appended after a "&", so callers pass them without one. For example,
            // Start("SimPas", "username=ann&password=no") sends
            // "origintype=SimPas&dbid=dc…&username=ann&password=no".
            return Verify(Args("origintype=" + origin + "&dbid=" + dataCentre.Context.DBId + "&" + fields, entryPageUrl));
        }

        [Fact]
        public void Without_a_plug_in_or_without_data_a_start_is_NoLogin()
        {
            // An empty argument, an empty customArgs and the origin type NULL each end in NoLogin
            // rather than in an error.
            Assert.Equal(StartAppResultType.NoLogin, Verify("").ResultType);
            Assert.Equal(StartAppResultType.NoLogin, Verify(Args("")).ResultType);
            Assert.Equal(StartAppResultType.NoLogin, Start("NULL", "username=ann&password=pw").ResultType);

            // Plugin is static state shared by every test in the domain. It is saved and restored
            // in finally, so a failed assertion cannot leave it null for later tests.
            IStartAppVerifyPlugin plugin = StartAppVerifySerivce.Plugin;
            StartAppVerifySerivce.Plugin = null;
            try
            {
                // Called in-process rather than over HTTP, so the null plug-in applies to this
                // call.
                Assert.Equal(StartAppResultType.NoLogin, new StartAppVerifySerivce(new Session().KDContext).Verify(Args("origintype=SimPas&username=ann&password=pw")).ResultType);
            }
            finally
            {
                StartAppVerifySerivce.Plugin = plugin;
            }
        }

        [Fact]
        public void A_passport_start_logs_in_by_data_centre_name_and_exits_on_failure()
        {
            // The data centre is named here by its registered name, with the space URL-encoded as
            // %20, instead of by dbid. The right password reaches the licence check.
            StartAppResult right = Verify(Args("origintype=SimPas&dbname=DC%20" + dataCentre.Context.DBId + "&username=ann&password=pw&entryrole=r1"));
            StartAppResult wrong = Start("SimPas", "username=ann&password=no");

            Assert.Equal(StartAppResultType.Error, right.ResultType);
            Assert.Equal(Licence, right.Message);
            Assert.Equal(StartAppResultExitType.exit, right.ExitType);
            // CustomArgs comes back as Base64 of UTF-8 JSON, and the entryrole field of the query
            // reappears in it as EntryRole.
            Assert.Equal("r1", (string)JObject.Parse(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(right.CustomArgs)))["EntryRole"]);
            Assert.Equal(Wrong, wrong.Message);
        }

        [Fact]
        public void The_mobile_cloud_and_third_system_starts_log_in_as_the_demo_user()
        {
            const string entry = "http://site.example/?appid=a1&ticket=t1&lcid=1033";

            // No credentials are given in the fields. The first three origin types still reach the
            // licence check, while KDHUB gets the wrong-credentials message and an exit.
            Assert.Equal(Licence, Start("XT", "", entry).Message);
            Assert.Equal(Licence, Start("XTTD", "", entry).Message);
            Assert.Equal(Licence, Start("THDSYS", "", entry).Message);
            Assert.Equal(Wrong, Start("KDHUB", "", entry).Message);
            Assert.Equal(StartAppResultExitType.exit, Start("KDHUB", "", entry).ExitType);
        }

        [Fact]
        public void A_name_map_start_also_comes_from_test_arguments()
        {
            string fields = "dbname=DC%20" + dataCentre.Context.DBId + "&username=ann&password=pw";

            // The origin type NameMaps and a leading bare "test" token both reach the licence
            // check with the same fields. "test" alone, with no data centre or credentials, is an
            // Error.
            Assert.Equal(Licence, Verify(Args("origintype=NameMaps&" + fields)).Message);
            Assert.Equal(Licence, Verify(Args("test&" + fields)).Message);
            Assert.Equal(StartAppResultType.Error, Verify(Args("test")).ResultType);
        }

        [Fact]
        public void A_cas_start_checks_the_ticket_and_logs_out_locally_on_failure()
        {
            // The ticket row is stored in data centre "999" for user ann. The data centre id makes
            // the ticket differ from test to test.
            new Session("999").Sql("INSERT INTO T_BAS_CASTICKET VALUES ('ST-" + dataCentre.Context.DBId + "', 'ann')");

            // For CasAuth the password field carries the ticket, so a ticket that was never stored
            // gives the wrong-credentials message.
            StartAppResult right = Start("CasAuth", "username=ann&password=ST-" + dataCentre.Context.DBId);
            StartAppResult forged = Start("CasAuth", "username=ann&password=ST-forged");

            Assert.Equal(Licence, right.Message);
            Assert.Equal(StartAppResultExitType.LogoutLoginOut, right.ExitType);
            Assert.Equal(StartAppResultCallBackType.NoCallBack, right.FailureCallBackType);
            Assert.Equal(Wrong, forged.Message);
        }

        [Fact]
        public void The_protocol_packet_is_parsed_into_its_fields_and_the_client_info()
        {
            // Values in EntryPageUrl win over customArgs: appid a0 becomes a1 and lcid 2052
            // becomes 1033. "u%201" is decoded to "u 1", and the ticket t%3D1 lands decoded as
            // "t=1" in the opentoken JSON. ClientInfo keeps the URL undecoded.
            StartAppParameterProtocol sapp = new StartAppDefaultPlugin().GetProtocolParameter(new Session().KDContext,
                Args("origintype=XT&dbid=d1&username=u%201&lcid=2052&appid=a0", "http://site.example/?appid=a1&ticket=t%3D1&lcid=1033"));

            Assert.Equal(new object[] { "XT", "d1", "u 1", 1033, "a1" }, new object[] { sapp.origintype, sapp.dbid, sapp.username, sapp.lcid, sapp.appid });
            Assert.Equal("http://site.example/?appid=a1&ticket=t%3D1&lcid=1033", sapp.ClientInfo.EntryPageUrl);
            Assert.Equal("t=1", (string)JObject.Parse(sapp.opentoken)["ticket"]);
        }
    }
}
