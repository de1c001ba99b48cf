/*
 * Tests server tools on one logged-in session. These are the health centre's command queue, with
 * each result noted by task id, and the hot update of plug-ins from a folder. They also cover
 * barcode images and their measured width, and the culture resources served over HTTP. The
 * plug-ins, resource packs and client settings are written under the application base directory,
 * where the services read them. The later parts of the plug-in and settings tests depend on those
 * files existing.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.IO;
using System.Net;
using System.Resources;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Core.NotePrint;
using Kingdee.BOS.ServiceFacade.ServicesStub;
using Kingdee.BOS.ServiceFacade.ServicesStub.Print;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The health centre's commands, the plug-ins' hot update, barcodes and the client's language packs.</summary>
    public class ServerToolsTests
    {
        private readonly Session session = new Session().LogIn(7, "ann");

        [Fact]
        public void Queues_a_command_with_its_parameters_and_notes_its_result_by_task_id()
        {
            var health = new HealthCenterService(session.KDContext);

            // `ExcuteCommad` returns the task id. Parameter values are stored as strings: 15
            // becomes "15" and true becomes "True".
            string taskId = health.ExcuteCommad(session.Context, "kill", "{\"spid\":15,\"force\":true}").Result;
            ResultInfo set = health.SetExcuteCommadResult(session.Context, taskId, new ResultInfo<string> { Successful = true, Result = "killed" });
            // An unknown task id is not successful.
            ResultInfo unknown = health.SetExcuteCommadResult(session.Context, "none", new ResultInfo<string> { Successful = true });
            string empty = health.ExcuteCommad(session.Context, "ping", "{}").Result;

            Assert.True(set.Successful);
            Assert.False(unknown.Successful);
            Assert.Equal("kill {\"spid\":\"15\",\"force\":\"True\"} Completed killed",
                session.Scalar("SELECT FCOMMAND || ' ' || FPARAMETERS || ' ' || FSTATUS || ' ' || FRESULT FROM T_BAS_HEALTHCOMMAND WHERE FTASKID = '" + taskId + "'"));
            // Empty parameters "{}" are stored as the text null.
            Assert.Equal("null", session.Scalar("SELECT FPARAMETERS FROM T_BAS_HEALTHCOMMAND WHERE FTASKID = '" + empty + "'"));
        }

        [Fact]
        public void Updates_the_plug_ins_of_the_folder_and_reports_a_failure()
        {
            var isv = new ISVPluginService(session.KDContext);
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testplugins");
            Directory.CreateDirectory(folder);
            // A minimal assembly is compiled straight into the plug-in folder.
            CompilerResults compiled = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(folder, "HotPlugIn.dll") }, "namespace Hot { public class PlugIn { } }");
            Assert.False(compiled.Errors.HasErrors);

            Assert.True(isv.UpdatePlugins().Successful);
            // The type resolves by its assembly-qualified name only once `UpdatePlugins` has
            // loaded the assembly.
            Assert.NotNull(Type.GetType("Hot.PlugIn, HotPlugIn"));
            // A file that is not an assembly makes the update fail with a message. The finally
            // block deletes it so later updates succeed.
            File.WriteAllText(Path.Combine(folder, "broken.dll"), "not an assembly");
            try
            {
                ResultInfo failed = isv.UpdatePlugins();
                Assert.False(failed.Successful);
                Assert.NotEmpty(failed.Message);
            }
            finally
            {
                File.Delete(Path.Combine(folder, "broken.dll"));
            }
        }

        [Fact]
        public void Draws_a_barcode_as_wide_as_its_measure_and_reads_the_settings_of_a_key()
        {
            var barcodes = new BarcodeService(session.KDContext);
            var parameter = new BarcodeParameter { Height = 40 };

            // The image comes back as PNG bytes through the service call path.
            JToken png = session.Call("Print.BarcodeService.CreateBarcode", parameter, "ORDER-0001");
            var image = new Bitmap(new MemoryStream((byte[])png));

            Assert.Equal("ORDER-0001", new ZXing.BarcodeReader().Decode(image).Text);
            // The image's width equals `CalculateBarcodeWidth` for the same parameter and text. A
            // longer text measures wider.
            Assert.Equal(barcodes.CalculateBarcodeWidth(parameter, "ORDER-0001"), image.Width);
            Assert.Equal(40, image.Height);
            Assert.True(barcodes.CalculateBarcodeWidth(parameter, "ORDER-0001-A") > image.Width);
            // Key `FBarcode` yields two settings. An unknown key yields none.
            Assert.Equal(new[] { "CODE_128", "50" }, barcodes.GetBarcodeConfig("FBarcode"));
            Assert.Empty(barcodes.GetBarcodeConfig("FNone"));
        }

        /// <summary>
        /// The raw text is returned without parsing, because some replies are JSON null or error
        /// text.
        /// </summary>
        private static string Call(string method, string body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            string text;
            Assert.Equal(expected, Host.Post("Kingdee.BOS.ServiceFacade.ServicesStub.User.CultureResourcesService." + method, body, out text));
            return text;
        }

        [Fact]
        public void Serves_the_language_pack_of_an_lcid_from_the_private_bin_path_or_says_it_is_missing()
        {
            // LCID 1031 is de-DE, so the pack is named SL.de-DE.resources.
            using (var writer = new ResourceWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SL.de-DE.resources")))
            {
                writer.AddResource("Login", "Anmelden");
            }

            // The reply is keyed by LCID, then by resource name.
            Assert.Equal("Anmelden", (string)JObject.Parse(Call("LoadCultureResources", "[1031]"))["1031"]["Login"]);
            // LCID 1036 is fr-FR. Its pack is missing, so the reply is HTTP 500 and names the
            // expected file.
            Assert.Contains("SL.fr-FR.resources", Call("LoadCultureResources", "[1036]", HttpStatusCode.InternalServerError));
        }

        [Fact]
        public void Gives_the_login_page_images_of_a_system_and_the_legacy_client_settings()
        {
            string appData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            Directory.CreateDirectory(appData);
            // The second toplink has no url attribute.
            File.WriteAllText(Path.Combine(appData, "slclientsetting.xml"), "<settings><loginpage><toplink text=\"Help\" url=\"/help\" isleft=\"1\" /><toplink text=\"No url\" /></loginpage></settings>");

            JObject cp = JObject.Parse(Call("GetLoginPageImageResourceBySystem", "[\"Cp\"]"));
            JObject setting = JObject.Parse(Call("GetSLLoginPageClientSetting", ""));

            // System "Cp" resolves to a path with an upper-case CP prefix.
            Assert.Equal("CP/images/biz/default/cpbg_login.png", (string)cp["slloginbackurl"]);
            // A system with no images answers JSON null.
            Assert.Equal("null", Call("GetLoginPageImageResourceBySystem", "[\"HR\"]"));
            // The toplink without a url is dropped, and attribute values come back as strings.
            Assert.Equal("[{\"text\":\"Help\",\"url\":\"/help\",\"isleft\":\"1\"}]", setting["toplinks"].ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
