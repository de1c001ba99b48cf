/*
 * Routes browser requests to server-side form services chosen by name and returns their results,
 * or logout and error actions, as strings. CallByUrl and CloseForm unpack the request data and
 * pass it to the private Call. Call checks the session context and gets the service from
 * GetService, which looks in the session registrations first and then the static name table. It
 * binds to the named method by reflection, converts the JSON arguments by position and invokes it.
 * Methods marked with ServiceCounterAttribute are timed into the session's UE counter, and
 * DealResult records any form the call opens. Exceptions inside Call become an error action whose
 * detail carries an operation key built before invocation.
 */
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Util;
using Kingdee.BOS.Web.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Kingdee.BOS.VerificationHelper;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Mobile.Web;
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.DynamicForm
{
    using SessionManager = Kingdee.BOS.Web.Core.SessionManager;

    /// <summary>
    /// Each call to GetService creates a new service object, while the name-to-type table is static
    /// and shared by all instances.
    /// </summary>
    public class DynamicFormService : KDBaseService
    {
        public DynamicFormService(KDServiceContext context)
            : base(context)
        {
        }
        /// <summary>
        /// Case-insensitive map from service name to controller type. The static constructor fills
        /// it once, and GetService only reads it afterwards, as a fallback when the session manager
        /// has no type for the name.
        /// </summary>
        private static Dictionary<string, Type> serviceTypes;
        static DynamicFormService()
        {
            // OrdinalIgnoreCase lets a request for listservice find the ListService entry.
            serviceTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            serviceTypes["service500"] = typeof(Kingdee.BOS.Web.DynamicForm.DynamicWebFormController);
            serviceTypes["ListFilterService"] = typeof(Kingdee.BOS.Web.ListFilter.ListFilterController);
            serviceTypes["FilterMetaDataService"] = typeof(Kingdee.BOS.Web.Filter.CommonFilterMetaDataService);
            serviceTypes["NotePrintService"] = typeof(Kingdee.BOS.Web.Printing.NotePrintService);
            serviceTypes["ParameterService"] = typeof(Kingdee.BOS.Web.SystemParameter.ParameterService);
            serviceTypes[FormConst.FORM_METADATASERVICE] = typeof(Kingdee.BOS.Web.DynamicForm.DynamicFormMetaDataService);
            // Resolved by assembly-qualified name when the class loads, not by typeof. If the type
            // cannot be loaded, Type.GetType yields null, the entry holds null, and GetService
            // then throws its not-found exception for this name.
            serviceTypes["MobileFormMetaDataService"] = Type.GetType("Kingdee.BOS.Mobile.Web.MobileDynamicFormMetaDataService,Kingdee.BOS.Mobile.Web");
            // Several names can map to one type: service1400 and MobileService both create
            // MobileController.
            serviceTypes["service1400"] = typeof(Kingdee.BOS.Mobile.Web.MobileController);
            serviceTypes["MobileService"] = typeof(Kingdee.BOS.Mobile.Web.MobileController);
            serviceTypes["MobileListService"] = typeof(Kingdee.BOS.Mobile.Web.MobileListController);
            serviceTypes[FormConst.FORM_MOVEREPORTSERVICE] = typeof(Kingdee.BOS.Web.Report.MoveReportController);
            serviceTypes["ListService"] = typeof(Kingdee.BOS.Web.List.ListController);
            serviceTypes[FormConst.FORM_SQLREPORTSERVICE] = typeof(Kingdee.BOS.Web.Report.SQLReport.SQLReportController);
            serviceTypes[FormConst.FORM_SYSREPORTSERVICE] = typeof(Kingdee.BOS.Web.Report.SysReportController);
            serviceTypes[FormConst.FORM_PIVOTREPORTSERVICE] = typeof(Kingdee.BOS.Web.Report.CrossReport.CrossReportController);
            serviceTypes[FormConst.FORM_TREEREPORTSERVICE] = typeof(Kingdee.BOS.Web.Report.TreeReportController);
            serviceTypes["SQLReportFilterService"] = typeof(Kingdee.BOS.Web.ReportFilter.SQLReportFilterController);
            serviceTypes["SysReportFilterService"] = typeof(Kingdee.BOS.Web.ReportFilter.SysReportFilterController);
            serviceTypes["OutlookAddInService"] = typeof(Kingdee.BOS.Web.Integration.OutlookAddInDataService);
        }
        /// <summary>
        /// Returns null when there is no app context, the name is blank, or the user token has no
        /// common session, and Call treats null as a logged-out client. A name unknown to both the
        /// session and the static table throws. Call invokes this inside its try block, so that
        /// throw reaches the client as an error action.
        /// </summary>
        protected virtual IWebFormService GetService(string servicename)
        {
            if (KDContext.Session.AppContext == null
                || ObjectUtils.IsNullOrEmptyOrWhiteSpace(servicename)
                || CommonSession.GetCurrent(KDContext.Session.AppContext.UserToken) == null)
            {
                return null;
            }
            SessionManager mgr = CommonSession.GetCurrent(KDContext.Session.AppContext.UserToken).SessionManager;
            // The metadata service is registered on the session on each call, before the lookup
            // below.
            mgr.AddService(Kingdee.BOS.Core.FormConst.FORM_METADATASERVICE, typeof(Kingdee.BOS.Web.DynamicForm.DynamicFormMetaDataService));
            Type serviceType = mgr.GetService(servicename);
            if (serviceType == null)
            {
                serviceTypes.TryGetValue(servicename, out serviceType);
                if (serviceType == null)
                {
                    throw new Exception("service not found,servicename:" + servicename);
                }
            }
            // CreateInstance with no arguments needs a public parameterless constructor, and the
            // cast throws if the type does not implement IWebFormService.
            return (IWebFormService)serviceType.InvokeMember(null, BindingFlags.CreateInstance,
                null, null, null);
        }

        /// <summary>
        /// 根据Url请求
        /// </summary>
        public string CallByUrl(string url)
        {
            // All routing fields come from the part of the URL after ?, and paramdata carries a
            // URL-encoded JSON array of the method's arguments in positional order.
            string mUrl = StringUtils.GetString(url, 2, "?");
            string serviceName = StringUtils.GetStringEx(mUrl, "servicename", "&");
            string methodName = StringUtils.GetStringEx(mUrl, "methodname", "&");
            string pageId = StringUtils.GetStringEx(mUrl, "pageid", "&");
            string layoutId = StringUtils.GetStringEx(mUrl, "layoutID", "&");
            string sParam = StringUtils.GetStringEx(mUrl, "paramdata", "&");
            // This serializer keeps the default limits, unlike the one the public Call overload
            // builds, and the same instance converts every argument.
            JavaScriptSerializer js = new JavaScriptSerializer();
            string jsonData = KDContext.WebContext.Context.Server.UrlDecode(sParam);
            IList pparams = js.Deserialize<IList>(jsonData);
            return this.Call(serviceName, pageId, layoutId, methodName, pparams, js);
        }
        /// <summary>
        /// 关闭窗口
        /// </summary>
        public string CloseForm(JSONArray pparams)
        {
            // Each element names one page to close. The results of the individual calls are
            // discarded, and the method always returns null.
            foreach (JSONObject param in pparams)
            {
                string serviceName = param.GetValue<string>("servicename", "");
                string methodName = "CloseForm";
                string pageId = param.GetValue<string>("pageid", "");
                var paramdata = param.GetValue<JSONArray>("paramdata", null);
                // When the session is already gone, Call answers CloseForm with an empty string
                // and writes no log, so closing pages of an expired session produces no logout
                // action.
                this.Call(serviceName, pageId, methodName, paramdata);
            }
            return null;
        }
        /// <summary>
        /// 调用服务器端方法
        /// </summary>
        public virtual string Call(String serviceName, String pageId, String methodName, JSONArray pparams)
        {
            // The MaxJsonLength of 9,000,000 characters allows large payloads during argument
            // conversion. An empty layoutId is passed because this entry point carries none.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 9000000;
            serializer.RecursionLimit = 100;
            return Call(serviceName, pageId, "", methodName, pparams, serializer);
        }
        /// <summary>
        /// Steps run in this order: context and service check, offline/resource check, license
        /// check for LoadData, counter start, SetContext and InitObject, argument conversion,
        /// invocation, counter recording, then serialization. Any exception inside the try is
        /// returned as a serialized error action instead of being thrown.
        /// </summary>
        private string Call(string serviceName, string pageId, string layoutId, String methodName, IList pparams
            , JavaScriptSerializer js)
        {
            // Declared outside the try so the catch block can log the form id and attach the
            // operation key. Both stay empty if the failure comes before InitObject or before the
            // key is built.
            string formId = "";
            string errorstack = string.Empty;
            try
            {
                #region 登出或下线或许可异常检查
                Context ctx = KDContext.Session.AppContext;
                IWebFormService iService = GetService(serviceName);
                if (ctx == null || iService == null)
                {
                    // A CloseForm without a session returns at once, so it produces neither a log
                    // entry nor a logout action.
                    if (StringUtils.EqualsIgnoreCase(methodName, "CloseForm"))
                    {
                        return "";
                    }
                    //写入日志
                    try
                    {
                        // Builds a diagnostic text from the session id, a masked token (only ***
                        // is written, never the token), the user name, every session key and
                        // value, and the client IP and machine name.
                        string strSessionInfo = "";
                        if (!string.IsNullOrWhiteSpace(KDContext.Session.SessionId))
                        {
                            strSessionInfo += "SessionId:" + KDContext.Session.SessionId;
                        }
                        if (!string.IsNullOrWhiteSpace(KDContext.Session.Token))
                        {
                            strSessionInfo += ",Token:***";
                        }
                        strSessionInfo += ",UserName:" + (KDContext.Session.UserName ?? "");
                        foreach (string sKey in KDContext.Session.Keys)
                        {
                            strSessionInfo += "," + sKey + ":" + (KDContext.Session[sKey] ?? "");
                        }
                        if (KDContext.WebContext != null && KDContext.WebContext.Context != null)
                        {
                            var clientInfo = GetClientInfo(KDContext.WebContext.Context);
                            strSessionInfo += ",IP:" + clientInfo.Item1;
                            strSessionInfo += ",MachineName:" + clientInfo.Item2;
                        }
                        if (!string.IsNullOrEmpty(KDContext.Session.Token))
                        {
                            // When the token resolves to a common session, its manager writes its
                            // own key log. Otherwise the missing object is noted in the message.
                            CommonSession commonSession = CommonSession.GetCurrent(KDContext.Session.Token);
                            if (commonSession != null)
                            {
                                if (commonSession.SessionManager != null)
                                {
                                    commonSession.SessionManager.WriteKeyLog();
                                }
                                else
                                {
                                    strSessionInfo += ",commonSession.SessionManager==null";
                                }
                            }
                            else
                            {
                                strSessionInfo += ",commonSession==null";
                            }
                        }
                        Logger.Error("ServiceInvokeLogout", string.Format("ctx:{0},service:{1},serviceName:{2},pageId:{3},layoutId:{4},methodName:{5},sessionInfo:[{6}]"
                            , ctx == null ? "null" : "not Null", iService == null ? "null" : "not null", serviceName ?? "", pageId ?? "", layoutId ?? "", methodName + ":" + Newtonsoft.Json.JsonConvert.SerializeObject(pparams)
                            , strSessionInfo), new Exception("ServiceInvokeLogout"));
                    }
                    catch
                    {

                    }
                    // The empty catch above swallows any failure while logging, so the client
                    // still receives the logout action.
                    return Newtonsoft.Json.JsonConvert.SerializeObject(ActionsUtil.CreateLogoutAction(null));
                }
                else
                {
                    // If the resource check returns true, the client gets a logout action. It
                    // wraps a ShowNotificationMsg action that shows the returned message under the
                    // offline notice title.
                    string msg;
                    //系统资源检查
                    if (NeedEndedResponse(ctx, out msg))
                    {
                        string title = ResManager.LoadKDString("下线通知", "002099000002618", SubSystemType.WEBCLIENT);

                        JSONObject offlineNotice = new JSONObject();
                        offlineNotice["title"] = title;
                        offlineNotice["msg"] = msg;
                        offlineNotice["msgType"] = 1;
                        offlineNotice["isclient"] = 1;
                        JSONObject showAction = ActionsUtil.CreateAction("ShowNotificationMsg", new JSONArray
                        {
                            offlineNotice
                        });
                        JSONObject logoutAction = ActionsUtil.CreateLogoutAction(showAction);
                        return Newtonsoft.Json.JsonConvert.SerializeObject(logoutAction);

                    }
                    // ctx is known to be non-null here, and GetService has already confirmed that
                    // a common session exists for this token.
                    SessionManager mgr = CommonSession.GetCurrent(ctx.UserToken).SessionManager;

                    if (StringUtils.EqualsIgnoreCase(methodName, "LoadData"))
                    {
                        // Reads the open parameter stored in the session under this pageId and
                        // passes it to the license control before any data is loaded.
                        DynamicFormOpenParameter openParam = mgr.Get<DynamicFormOpenParameter>(pageId, Kingdee.BOS.Core.FormConst.OPEN_PARAM);
                        //对使用许可数进行控制
                        PermissionInnerServiceHelper.LicControl(ctx, openParam);
                    }
                    // Looked up by public name on the concrete service type. An unknown name
                    // leaves TheMethod null, so IsCount's access to it throws into the catch
                    // block. Overloaded names make GetMethod throw an ambiguity exception.
                    MethodInfo TheMethod = iService.GetType().GetMethod(methodName);
                    //为UE需求增加的代码
                    CounterInfo ueCountInfo = null;//统计对象
                    int[] countParaIndex = null;
                    string name = string.Empty;
                    Kingdee.BOS.Log.CollectPerfDataMode collectPerfDataMode;
                    // Counting runs only when the method has an enabled ServiceCounterAttribute
                    // and the session has a UE counter. Timing starts here, so it also covers
                    // InitObject and argument conversion.
                    if (IsCount(TheMethod, out countParaIndex, out name, out collectPerfDataMode) && mgr != null && mgr.UECounter != null)
                    {
                        ueCountInfo = new CounterInfo();
                        ueCountInfo.collectPerDataMode = collectPerfDataMode;
                        ueCountInfo.BeginCount();
                    }

                    // SetContext comes before InitObject. An empty form id from InitObject is
                    // treated as an expired page, and an error message action is returned without
                    // invoking the method.
                    iService.SetContext(mgr, ctx);
                    formId = iService.InitObject(pageId, layoutId, methodName);
                    if (string.IsNullOrEmpty(formId))
                    {
                        Logger.Info("DynamicFormService.Call", "pageId：" + pageId + " is not exist");
                        string strError = ResManager.LoadKDString("当前页面已失效，请重新打开页面进行操作！", "002099000005296", SubSystemType.WEBCLIENT);
                        JSONObject obj = ActionsUtil.CreateShowMessageAction("ShowErrMsg", strError, methodName, "", "", true);
                        return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                    }
                    // Arguments match by position: pparams[i] is converted to the type of the i-th
                    // parameter with the given serializer. The client must send at least as many
                    // values as the method declares, and extra values are ignored.
                    ParameterInfo[] paramList = TheMethod.GetParameters();
                    object[] serializedParams = new object[paramList.Length];
                    int i = 0;
                    foreach (ParameterInfo item in paramList)
                    {
                        Type t = item.ParameterType;
                        serializedParams[i] = Kingdee.BOS.JSON.KDObjectConverter.ConvertObjectToType(pparams[i], t, js);
                        i++;
                    }

                    //为UE需求增加的代码
                    if (ueCountInfo != null)
                    {
                        // The key is formId.name followed by each counted argument, cut to 36
                        // characters, with null giving an empty segment. For form F, name Save and
                        // a 40-character argument, the key is F.Save. followed by the first 36
                        // characters of that argument.
                        ueCountInfo.FunctionKey = formId + "." + name;
                        if (countParaIndex != null)
                        {
                            foreach (int index in countParaIndex)
                            {
                                string sTemp = pparams[index] == null ? "" : pparams[index].ToString();//如果为Null则不可转JSON
                                if (sTemp != null && sTemp.Length > 36)
                                {
                                    sTemp = sTemp.Substring(0, 36);
                                }
                                ueCountInfo.FunctionKey = ueCountInfo.FunctionKey + "." + sTemp;
                            }
                        }
                        // errorstack is built before invocation, so a failure inside the method
                        // still reports which operation was running, through AddKeyToDetail in the
                        // catch block.
                        errorstack = "[{\"operation\":\"" + ueCountInfo.FunctionKey + "\"}]";
                    }
                    else
                    {
                        errorstack = "[{\"operation\":\"" + formId + "." + TheMethod.Name + "\"}]";
                    }
                    // Exceptions from the invoked method arrive wrapped by reflection and go to
                    // the catch block. In that case no counter entry is added.
                    object oRet = TheMethod.Invoke(iService, serializedParams);
                    if (ueCountInfo != null)
                    {
                        // Recording happens only after a successful invoke. DealResult stops the
                        // timer and notes any form the result opens.
                        ueCountInfo.PageId = pageId;
                        mgr.UECounter.Add(ueCountInfo);
                        DealResult(mgr, ueCountInfo, oRet);
                    }
                    return SerializeReturnObject(TheMethod.ReturnType, oRet);
                }

                #endregion


            }
            catch (Exception ex)
            {

                #region KDException
                // Non-KD exceptions are wrapped through KDException.GetException. KD exceptions
                // are always logged, and wrapped ones only when IsWriteLog is set, with the
                // arguments serialized into the message.
                bool isKD = ex is KDException;
                KDException kdex = isKD ? ex as KDException : KDException.GetException(ex);
                if (isKD || kdex.IsWriteLog)
                {
                    Logger.Error("BOS", "Code:" + kdex.Code + ",FormId:" + formId + "," + methodName + ":" + Newtonsoft.Json.JsonConvert.SerializeObject(pparams), kdex);
                }
                // The reply is a one-element array holding the error action, with errorstack put
                // in front of its errorInfo.
                JSONArray action = GetJSONObjectException(kdex, errorstack);

                return Newtonsoft.Json.JsonConvert.SerializeObject(action);
                #endregion
            }
        }
        /// <summary>
        /// 处理执行结果的UE数据
        /// </summary>
        private void DealResult(SessionManager mgr, CounterInfo countInfo, object oRet)
        {
            // Stops the timer started in Call, then scans the result for actions that open a form
            // and records that page together with its parent page.
            countInfo.EndCount();

            //记录预打开单据
            JSONArray arrRet = oRet as JSONArray;
            // Only a JSONArray result can hold actions. Any other result, or an empty array,
            // records nothing.
            if (arrRet == null || arrRet.Count == 0)
            {
                return;
            }
            string pageId = string.Empty;
            string parentId = string.Empty;
            // Two shapes are recognized: a top-level showDynamicForm action, and showDynamicForm
            // actions nested in the actions list of each sendDynamicFormAction parameter. Each
            // TryGetValue assigns its out value even when the key is missing, so the last show
            // action inspected decides pageId and parentId.
            foreach (object oItem in arrRet)
            {
                JSONObject jobj = oItem as JSONObject;
                if (jobj != null)
                {
                    string sActionName;
                    if (jobj.TryGetValue("actionname", string.Empty, out sActionName))
                    {
                        if (sActionName == "showDynamicForm")
                        {
                            JSONArray arrAction;
                            if (!jobj.TryGetValue("params", null, out arrAction))
                            {
                                continue;
                            }
                            if (arrAction == null || arrAction.Count == 0)
                            {
                                continue;
                            }
                            foreach (object innerAction in arrAction)
                            {
                                JSONObject showAction = innerAction as JSONObject;
                                if (showAction != null)
                                {
                                    showAction.TryGetValue<string>("pageId", string.Empty, out pageId);
                                    showAction.TryGetValue<string>("parentPageId", string.Empty, out parentId);
                                }
                            }
                        }
                        if (sActionName == "sendDynamicFormAction")
                        {
                            JSONArray arrSend;
                            if (jobj.TryGetValue("params", null, out arrSend))
                            {
                                foreach (object sendActions in arrSend)
                                {
                                    JSONObject sendObj = sendActions as JSONObject;
                                    JSONArray innerActions;
                                    if (sendObj != null && sendObj.TryGetValue("actions", null, out innerActions))
                                    {
                                        foreach (object oAction in innerActions)
                                        {
                                            JSONObject tmp = oAction as JSONObject;
                                            string sShowActName;
                                            if (tmp != null && tmp.TryGetValue("actionname", string.Empty, out sShowActName) && sShowActName == "showDynamicForm")
                                            {
                                                JSONArray arrActValue;
                                                if (tmp.TryGetValue("params", null, out arrActValue))
                                                {
                                                    if (arrActValue == null || arrActValue.Count == 0)
                                                    {
                                                        continue;
                                                    }
                                                    foreach (object showAction in arrActValue)
                                                    {
                                                        JSONObject obj = showAction as JSONObject;
                                                        if (obj != null)
                                                        {
                                                            obj.TryGetValue<string>("pageId", string.Empty, out pageId);
                                                            obj.TryGetValue<string>("parentPageId", string.Empty, out parentId);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // A blank pageId after the scan means no form was opened, so nothing is recorded.
            if (string.IsNullOrWhiteSpace(pageId))
            {
                return;
            }
            mgr.UECounter.RecordPagePreCounterKey(pageId, parentId);
        }

        /// <summary>
        /// Reads only the first ServiceCounterAttribute, inherited ones included. Without one, the
        /// outputs get null, empty and Client defaults and counting is off. With one, the result
        /// follows its IsCount flag, while its index, name and mode are returned either way.
        /// </summary>
        private bool IsCount(MethodInfo TheMethod, out int[] paraIndex, out string name, out Kingdee.BOS.Log.CollectPerfDataMode collectPerfDataMode)
        {
            object[] attributes = TheMethod.GetCustomAttributes(typeof(ServiceCounterAttribute), true);
            if (0 < attributes.Length)
            {
                ServiceCounterAttribute attr = (ServiceCounterAttribute)attributes[0];
                paraIndex = attr.CountParaIndex;
                name = attr.Name;
                collectPerfDataMode = attr.CollectPerfDataMode;
                return attr.IsCount;
            }
            else
            {
                paraIndex = null;
                name = string.Empty;
                collectPerfDataMode = Kingdee.BOS.Log.CollectPerfDataMode.Client;
                return false;
            }
        }

        /// <summary>
        /// Expects action to hold a params array whose first element is a JSONObject. If there is
        /// no errorInfo, the key becomes the whole errorInfo. Otherwise the key goes in front: key
        /// K and existing text T give K\r\nT.
        /// </summary>
        private void AddKeyToDetail(JSONObject action, string key)
        {
            object detail;
            JSONObject actionInner = ((action["params"] as JSONArray)[0] as JSONObject);
            if (!actionInner.TryGetValue("errorInfo", out detail) || detail == null)
            {
                actionInner["errorInfo"] = key;
                return;
            }
            string detailValue = key + "\r\n" + (detail as string);
            actionInner["errorInfo"] = detailValue;

        }
        private JSONArray GetJSONObjectException(KDException ex, string key)
        {

            JSONArray arr = new JSONArray();
            JSONObject errorAction = ExceptionHandler.HandlerErr(ex);
            AddKeyToDetail(errorAction, key);
            arr.Add(errorAction);
            return arr;

        }
        private bool NeedEndedResponse(Context ctx)
        {
            return BusinessObjectUsers.CheckNeedEndedResponse(ctx);
        }

        /// <summary>
        /// The message filled in here is what Call shows to the user in the offline notice.
        /// </summary>
        private bool NeedEndedResponse(Context ctx, out string msg)
        {
            return BusinessObjectUsers.CheckNeedEndedResponse(ctx, out msg);
        }
        /// <summary>
        /// A return type whose name matches system.string through IsIn sends its value as raw text,
        /// with null becoming an empty string. Every other type, void included, goes through
        /// Json.NET with an ISO date converter, so a null result becomes the text null.
        /// </summary>
        private string SerializeReturnObject(Type returnType
            , object oRet)
        {
            string returnTypeString = returnType.ToString();
            if (!returnTypeString.IsIn(true, new string[] { "system.string" }))
            {
                IsoDateTimeConverter converter = new IsoDateTimeConverter();
                converter.DateTimeStyles = System.Globalization.DateTimeStyles.None;
                return JsonConvert.SerializeObject(oRet, converter);
            }
            else if (oRet != null)
            {
                return oRet.ToString();
            }
            else
            {
                return "";
            }
        }
    }
}
