/*
 * Drives the dynamic form service over HTTP through Host.Post; by default each request carries the
 * logged-in user's session id. The constructor saves the sales order form with an added bar item
 * that opens the same form, and keeps the web session manager that holds pages and the usage
 * counter. Open gets a page id from the form metadata service and loads that page through a web
 * form controller, giving a live page for later calls. The tests cover dispatch by name and by
 * URL, the answers for missing sessions, pages and services, usage counting across a parent and
 * child page, and closing several pages in one request.
 */
using System.Data;
using System.Linq;
using System.Net;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.Web.Counter;
using Kingdee.BOS.Web.DynamicForm;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class DynamicFormServiceTests
    {
        /// <summary>
        /// The service's full type name; a method name is appended to form the request path.
        /// </summary>
        private const string Service = "Kingdee.BOS.ServiceFacade.ServicesStub.DynamicForm.DynamicFormService.";
        private readonly Session session = new Session().LogIn(7, "ann");
        private readonly SessionManager manager;

        public DynamicFormServiceTests()
        {
            var form = SalesOrder.Save(session);
            // Clicking this bar item opens SAL_ORDER again, giving a child page of the same form;
            // the form is resaved so that the service sees the item.
            form.BusinessInfo.BarItems.Add(new BarItem { Key = "tbMaterial", OpenFormId = "SAL_ORDER" });
            new Kingdee.BOS.ServiceFacade.ServicesStub.Metadata.MetadataService(session.KDContext).Save(form);
            // Pages, their views and the usage counter live on this manager, found through the
            // user's token.
            manager = CommonSession.GetCurrent(session.Context.UserToken).SessionManager;
        }

        /// <summary>
        /// An empty session id stands for the test user's session; null or another id tests other
        /// sessions.
        /// </summary>
        private JToken Call(string method, JArray args, string sessionId = "")
        {
            string text;
            HttpStatusCode status = Host.Post(Service + method, args.ToString(), out text, sessionId == "" ? session.Service.SessionId : sessionId);
            // Any status other than OK fails with the response body as the message.
            Assert.True(status == HttpStatusCode.OK, text);
            // The body is a JSON string holding JSON, so it is parsed twice; an empty inner string
            // becomes null.
            string answer = (string)JToken.Parse(text);
            return string.IsNullOrEmpty(answer) ? null : JToken.Parse(answer);
        }

        private JToken Call(string serviceName, string pageId, string methodName, params object[] args)
        {
            // Packs service name, page id, method name and an argument array, the layout that the
            // Call endpoint takes.
            return Call("Call", new JArray(serviceName, pageId, methodName, new JArray(args)));
        }

        /// <summary>Opens a page of the form, and loads its view as the licensed client would.</summary>
        private string Open()
        {
            return Load((string)Call("FormMetaDataService", "SAL_ORDER", "GetDynamicFormConfig", new JObject())["pageId"]);
        }

        private string Load(string page)
        {
            // LoadData run here directly on a controller, bound to the shared manager and context,
            // gives the page a loaded view. The same call sent through the service is answered
            // with a licence error.
            var controller = new DynamicWebFormController();
            controller.SetContext(manager, session.Context);
            controller.InitObject(page, "LoadData");
            controller.LoadData();
            return page;
        }

        [Fact]
        public void Calls_a_controller_method_by_name_and_by_url()
        {
            JToken config = Call("FormMetaDataService", "SAL_ORDER", "GetDynamicFormConfig", new JObject());
            string page = (string)config["pageId"];
            string url = (string)config["loadUrl"];

            JToken byUrl = Call("CallByUrl", new JArray(url));

            Assert.Equal("service100", (string)config["serviceName"]);
            // The open parameter stored under the page id records the form that the page was
            // opened for.
            Assert.Equal("SAL_ORDER", manager.Get<Kingdee.BOS.Core.DynamicForm.DynamicFormOpenParameter>(page, "OpenParameter").FormId);
            Assert.Equal("SAL_ORDER", (string)byUrl["FormId"]);
            // Calling the load URL returns the form metadata, with the head fields in order.
            Assert.Equal(new[] { "Number", "Qty", "Status" }, byUrl["Entities"][0]["Fields"].Select(f => (string)f["Key"]));
        }

        [Fact]
        public void Answers_logout_without_a_session_an_error_for_a_missing_page_and_the_exception_otherwise()
        {
            // A null session id, or the id of a session with no web session, is answered with a
            // logout action.
            JToken loggedOut = Call("Call", new JArray("service100", "p1", "LoadData", new JArray()), null);
            JToken noWebSession = Call("Call", new JArray("service100", "p1", "LoadData", new JArray()), new Session().Service.SessionId);
            // CloseForm without a session answers nothing rather than a logout.
            JToken closed = Call("Call", new JArray("service100", "p1", "CloseForm", new JArray()), null);
            // A page id with no view gives a ShowErrMsg action whose title starts with a fixed
            // expired-page message.
            JToken missing = Call("service100", "gone", "MainBarItemClick", "tbSave");
            // An unknown service comes back as an error in the first action of a list, naming the
            // service.
            JToken unknown = Call("NoSuchService", "p1", "LoadData");
            // LoadData sent through the service on a live page is refused for want of a licence.
            JToken licence = Call("service100", Open(), "LoadData");

            Assert.Equal("logout", (string)loggedOut["actionname"]);
            Assert.Equal("logout", (string)noWebSession["actionname"]);
            Assert.Null(closed);
            Assert.Equal("ShowErrMsg", (string)missing["actionname"]);
            Assert.StartsWith("当前页面已失效", (string)missing["params"][0]["errorTitle"]);
            Assert.Equal("service not found,servicename:NoSuchService", (string)unknown[0]["params"][0]["errorTitle"]);
            Assert.StartsWith("No licence", (string)licence[0]["params"][0]["errorTitle"]);
        }

        [Fact]
        public void Counts_the_counted_calls_with_the_page_they_opened_from()
        {
            // Counting starts once a counter is set; the config call made inside Open is the first
            // one counted.
            manager.UECounter = new UECounter(session.Context);
            string page = Open();

            // The click opens a child page, whose id is in the first action's parameters.
            JToken opened = Call("service500", page, "MainBarItemClick", "tbMaterial");
            string child = Load((string)opened[0]["params"][0]["pageId"]);
            // No bar item has the key tbNone, yet the click is still counted under it.
            Call("service500", child, "MainBarItemClick", "tbNone");
            // Counts reach the table only on Commit.
            manager.UECounter.Commit();

            var counted = DBServiceHelper.ExecuteDataSet(session.Context, "SELECT FFUNCTIONKEY, FPAGEID, FPARENTPAGEID FROM T_BAS_UECOUNTER").Tables[0].Rows.Cast<DataRow>().ToList();
            Assert.Equal(new[] { "SAL_ORDER.GetDynamicFormConfig", "SAL_ORDER.MainBarItemClick.tbMaterial", "SAL_ORDER.MainBarItemClick.tbNone" }, counted.Select(r => r[0]));
            // The third count, made on the child page, records the opening page as its parent.
            Assert.Equal(page, counted[2][2]);
        }

        [Fact]
        public void Closes_several_forms()
        {
            string first = Open(), second = Open();

            // One request carries an array of close entries, each with a service name, a page id
            // and parameter data.
            Call("CloseForm", new JArray { new JArray(new JObject { ["servicename"] = "service100", ["pageid"] = first, ["paramdata"] = new JArray(true, new JObject()) },
                new JObject { ["servicename"] = "service100", ["pageid"] = second, ["paramdata"] = new JArray(true, new JObject()) }) });

            // Both views are gone from the manager afterwards.
            Assert.Null(ViewManager.GetView(manager, first));
            Assert.Null(ViewManager.GetView(manager, second));
        }
    }
}
