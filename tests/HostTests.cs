/*
 * Checks the example host's request path. A post names a stub service and method by type path, the
 * body is a JSON array of arguments, and the answer is the method's result as JSON. Call posts a
 * request, requires an OK status and returns the raw body for comparison. The tests cover settings
 * and server names and paths, arguments that are a context or a table, and choosing an overload by
 * argument count in the caller's session. They also cover data centre listing, captcha drawing,
 * ClickOnce URLs and the 404 and 500 answers.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The request path of the example host.</summary>
    public class HostTests
    {
        private const string Stub = "Kingdee.BOS.ServiceFacade.ServicesStub.";

        private static string Call(string serviceAndMethod, string body = "", string sessionId = null)
        {
            string text;
            // A null session id posts without a session; any status other than OK fails the test.
            Assert.Equal(HttpStatusCode.OK, Host.Post(Stub + serviceAndMethod, body, out text, sessionId));
            return text;
        }

        [Fact]
        public void Serves_settings_and_the_servers_paths_and_names()
        {
            // Strings come back JSON-quoted and booleans bare.
            Assert.Equal("\"999\"", Call("KdConfigService.GetValue", "[\"ManagementDBId\"]"));
            Assert.Equal("false", Call("DataCenterAssistantService.CheckIsManagementSite"));
            Assert.Equal("\"http://localhost:8090/\"", Call("DataCenterAssistantService.GetManagementSiteUrl"));
            Assert.Equal("\"127.0.0.1\"", Call("PathService.PathService.GetWebServerHostName"));
            Assert.Equal(System.Net.Dns.GetHostName(), JToken.Parse(Call("PathService.PathService.GetAppServerHostName")).ToString());
            // Both assembly paths are the test's base directory.
            Assert.Equal(System.AppDomain.CurrentDomain.BaseDirectory, JToken.Parse(Call("PathService.PathService.GetWebServerAssemblyPath")).ToString());
            Assert.Equal(System.AppDomain.CurrentDomain.BaseDirectory, JToken.Parse(Call("PathService.PathService.GetAppServerAssemblyPath")).ToString());
        }

        [Fact]
        public void Takes_a_context_and_a_table_as_arguments()
        {
            var session = new Session();
            // A context argument needs only its DBId, as JSON, to reach the session's database.
            string context = "{\"DBId\":\"" + session.Context.DBId + "\"}";

            // The arguments are the context, the insert with parameter @A, the create-table
            // statement, and rows as objects keyed by parameter name; both rows land in the new
            // table.
            Call("DB.DBService.BulkInserts", "[" + context + ",\"INSERT INTO TMP2 (A) VALUES (@A)\",\"CREATE TABLE TMP2 (A)\",[{\"A\":\"x\"},{\"A\":\"y\"}]]");

            Assert.Equal("x,y", session.Scalar("SELECT GROUP_CONCAT(A) FROM TMP2"));
        }

        [Fact]
        public void Reaches_each_overload_by_its_number_of_arguments_in_the_callers_session()
        {
            var session = new Session();
            session.Sql("INSERT INTO T_BAS_ASSISTANTDATA (FID, FTOPCLASSID, FISSYSPRESET) VALUES ('A1','T1',0)");

            // One argument reaches the one-parameter overload and five reach the five-parameter
            // one. Both run in the session named by the id and so see A1.
            JArray all = JArray.Parse(Call("AppDesigner.AppDesignerService.GetAssistantDataEntry", "[\"A1\"]", session.Service.SessionId));
            JArray chosen = JArray.Parse(Call("AppDesigner.AppDesignerService.GetAssistantDataEntry", "[\"A1\",\"FID\",\"FID\",\"FID\",\"FID\"]", session.Service.SessionId));

            // The full entry's statement includes T1, while choosing only FID leaves it out.
            Assert.Contains("'T1'", (string)all[0]["T_BAS_ASSISTANTDATA"]);
            Assert.DoesNotContain("'T1'", (string)chosen[0]["T_BAS_ASSISTANTDATA"]);
        }

        [Fact]
        public void Lists_the_data_centres_of_a_tenant()
        {
            // A fresh tenant id, so that only the centre registered here matches.
            string tenant = System.Guid.NewGuid().ToString("N");
            var listed = new Session();
            listed.Register("FTENANTID", "'" + tenant + "'");

            // Listing by this tenant with type Normal returns exactly the registered centre.
            JArray list = JArray.Parse(Call("DataCenterService.GetDataCentersFromMC", "[\"\", \"Normal\", \"" + tenant + "\"]"));

            Assert.Equal(listed.Context.DBId, (string)list.Single()["Id"]);
            Assert.Equal("false", Call("Account.AccountService.IsDeployAsPublicCloud"));
        }

        [Fact]
        public void Draws_the_captcha_for_a_cookie_session()
        {
            var session = new Session();

            // The image call takes no arguments, only the cookie session.
            JObject info = JObject.Parse(Call("Account.AccountService.GetVImageInfo4CookieOnly", "", session.Service.SessionId));

            Assert.Equal(session.Service.SessionId, (string)info["KDSID"]);
            // A separate id of 32 hex digits is made, different from the session id.
            Assert.Matches("^[0-9a-f]{32}$", (string)info["ASPNETSID"]);
            Assert.NotEqual(session.Service.SessionId, (string)info["ASPNETSID"]);
            // The image is a base64 PNG, checked by its first four bytes, and its code is kept in
            // the session under VerificationCode.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, System.Convert.FromBase64String((string)info["imageData"]).Take(4));
            Assert.NotNull(session.Service["VerificationCode"]);
        }

        [Fact]
        public void Gives_the_click_once_urls_of_the_requested_site()
        {
            string client = JToken.Parse(Call("ClienterService.GetClickOnceUrl", "[\"Client\"]")).ToString();

            // The Client URL is built from the host's own address and port.
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/ClientBin/client\.application$", client);
            // The Report site has a configured URL, and a site with none gives an empty string.
            Assert.Equal("\"http://reports.example/designer.application\"", Call("ClienterService.GetClickOnceUrl", "[\"Report\"]"));
            Assert.Equal("\"\"", Call("ClienterService.GetClickOnceUrl", "[\"Develop\"]"));
        }

        [Fact]
        public void An_unknown_service_is_404_and_a_failure_500_with_its_message()
        {
            string text;
            // An unknown service and an unknown method of a known service both give 404.
            Assert.Equal(HttpStatusCode.NotFound, Host.Post(Stub + "NoService.Run", "", out text));
            Assert.Equal(HttpStatusCode.NotFound, Host.Post(Stub + "KdConfigService.NoMethod", "", out text));
            // Posted without a session, this call raises a null reference, which comes back as a
            // 500 with the message as the body.
            Assert.Equal(HttpStatusCode.InternalServerError, Host.Post(Stub + "DB.DBService.IsExistTable", "[\"T_SEC_ROLE\"]", out text));
            Assert.Equal("Object reference not set to an instance of an object", text);
        }
    }
}
