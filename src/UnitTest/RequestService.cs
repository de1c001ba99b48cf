/*
 * Runs dynamic form services inside a unit-test session identified by a fixed user token.
 * GetInstance hands out one shared instance per service context. CallDynamicFormService creates a
 * service instance, gives it a copy of the session's application context and calls a named method
 * through reflection, converting each argument to the method's parameter type. OpenForm and
 * GetView resolve form views by page ID, and GetView loads a page through the controller service
 * when no view exists yet. CloseForm goes through the same reflective call path.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;

using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Web;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.ServicesStub.DynamicForm;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm.PlugIn.UnitTest;

using static Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest.DFormConfig;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest
{
    public class RequestService : DynamicFormService, IRequestService
    {
        /// <summary>
        /// A single instance is shared by the calls of one service context. A call with another
        /// context gets a new instance, so it works in its own session.
        /// </summary>
        static RequestService _requestService;
        static readonly Mutex mut = new Mutex();
        static string unittestUserToken = "unittestUserToken";
        private static string metadataServiceName = "FormMetaDataService";
        private static string formControllerServiceName = "service100";
        private RequestService(KDServiceContext context) : base(context)
        {

        }

        public static RequestService GetInstance(KDServiceContext context)
        {
            // The first check skips the mutex when the cached instance already matches. The second
            // check repeats it after waiting, because another thread may have replaced the
            // instance in the meantime.
            if (_requestService == null || _requestService.KDContext != context)
            {
                // One mutex for every call, so only one thread at a time checks and constructs.
                mut.WaitOne();
                if (_requestService == null || _requestService.KDContext != context)
                {
                    _requestService = new RequestService(context);
                }
                mut.ReleaseMutex();
            }
            return _requestService;
        }

        protected override IWebFormService GetService(string servicename)
        {
            // Service types are looked up in the session of the fixed unit-test token, not the
            // caller's session. Each call constructs a new instance through the type's
            // parameterless constructor.
            Type serviceType = CommonSession.GetCurrent(unittestUserToken).SessionManager.GetService(servicename);
            if (serviceType == null)
                return null;
            return (IWebFormService)(serviceType.InvokeMember(null, BindingFlags.CreateInstance, null, null, null));
        }


        /// <summary>
        /// 调用业务服务
        /// </summary>
        /// <param name="serviceName">业务服务名称</param>
        /// <param name="methodName">要调用的方法名称</param>
        /// <param name="pparams">参数集合</param>
        /// <returns></returns>
        public object CallDynamicFormService(string serviceName, string pageId, string methodName, params object[] pparams)
        {
            IWebFormService webFormService = this.GetService(serviceName);
            if (webFormService == null)
                throw new NullReferenceException(string.Format(ResManager.LoadKDString("标识为{0}的服务实例在缓存中不存在!", "002099030015556", SubSystemType.WEB), serviceName));
            MethodInfo method = webFormService.GetType().GetMethod(methodName);
            // The service gets its own copy of the application context. The machine name and IP
            // address are then assigned from the session's context.
            var context = (Context)ObjectUtils.CreateCopy(KDContext.Session.AppContext);
            context.ComputerName = KDContext.Session.AppContext.ComputerName;
            context.IpAddress = KDContext.Session.AppContext.IpAddress;
            webFormService.SetContext(CommonSession.GetCurrent(unittestUserToken).SessionManager, context);
            // An empty identity from InitObject ends the call with null before any argument is
            // converted or the method runs.
            var identityStr = webFormService.InitObject(pageId, methodName);
            if (string.IsNullOrEmpty(identityStr))
                return null;
            var parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            int i = 0;
            foreach (var para in parameters)
            {
                var t = para.ParameterType;
                // Each argument is serialized and then deserialized as the declared parameter
                // type, so a JSONObject can become a typed object. pparams must have at least as
                // many entries as the method has parameters, and extra entries are ignored.
                args[i] = KDObjectConverter.DeserializeObject(KDObjectConverter.SerializeObject(pparams[i]), t);
                i++;
            }
            return method.Invoke(webFormService, args);
        }


 
        public IDynamicFormView OpenForm(JSONArray actions, string formId = "*")
        {
            IDynamicFormView dynamicForm = null;

            if (actions == null)
                return dynamicForm;

            object pageId_raw = "", formid_raw = ""; 
            // Only the first "showDynamicForm" action is searched. Every action needs a string
            // "actionname", or the cast or Equals call fails.
            var showForm = actions.FirstOrDefault(o => ((string)((JSONObject)o)["actionname"]).Equals("showDynamicForm")) as JSONObject;
            if (showForm != null)
            {
                foreach (var action in (JSONArray)showForm["params"])
                {
                    var paraJson = action as JSONObject;
                    // A non-object entry in params stops the search, and OpenForm returns null
                    // even if later entries would match.
                    if (paraJson == null)
                        return dynamicForm;

                    paraJson.TryGetValue("pageId", out pageId_raw);
                    paraJson.TryGetValue("formid", out formid_raw);

                    if (!string.IsNullOrWhiteSpace(Convert.ToString(pageId_raw)) && !string.IsNullOrWhiteSpace(Convert.ToString(formid_raw)))
                    {
                        // With the default "*", the first entry that has both a page ID and a form
                        // ID is opened.
                        if (Convert.ToString(formid_raw) == formId || formId == "*")
                        {
                            dynamicForm = GetView(Convert.ToString(pageId_raw));
                            dynamicForm.OpenParameter.SyncCallBackAction = true;
                            break;
                        }
                    }
                }
            }            
            return dynamicForm;
        }        
        public void CloseForm(string serviceName, string pageId)
        {
            var par = new JSONObject();
            par["PageId"] = pageId;
            // These two arguments fill the CloseForm method's parameters in order, converted to
            // their types as above.
            CallDynamicFormService(serviceName, pageId, "CloseForm", true, par);

        }
        public IDynamicFormView GetView(string pageId)
        {
            var view = ViewManager.GetView(CommonSession.GetCurrent(unittestUserToken).SessionManager, pageId);
            if (view == null)
            { 
                // When no view exists, loading the page through the controller service should
                // register one. The second lookup can still return null.
                CallDynamicFormService(formControllerServiceName, pageId, "LoadData");
                view = ViewManager.GetView(CommonSession.GetCurrent(unittestUserToken).SessionManager, pageId);
            }
            return view;            
        }
  

    }

}
