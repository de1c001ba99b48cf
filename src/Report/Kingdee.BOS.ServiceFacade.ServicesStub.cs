/*
 * Hosts service stubs and an automated UI test runner. SysReportService, PaaSScheduleService and
 * ServiceGateway are thin facades: the first two forward each call to a static service helper, and
 * the gateway looks up a route and sends a call through a client proxy. In the test part,
 * AutoTestAction turns an action item's ActionType string into one Operation_* subclass. That
 * operation drives a dynamic form view through IDynamicFormViewService, then reads the view's
 * pending JSON actions or model values and stores a TestCaseResult for GetResult. PlugInTestAction
 * finds the parameterless, TestMethodAttribute-marked methods of a unit test plug-in by
 * reflection, sorted by ExecuteSeq.
 */
#region Global Using Directives
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.UnitTest;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Model.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceClientFx;
using Kingdee.BOS.ServiceFacade.KDServiceEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
#endregion

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Report
{
    /// <summary>
    /// Each method passes its arguments straight to the matching SysReportServiceHelper method and
    /// returns the helper's result unchanged. GetData is the only one that adds the session's
    /// AppContext; the rest pass just the parameter object.
    /// </summary>
    public class SysReportService : Kingdee.BOS.ServiceFacade.KDServiceFx.KDBaseService
    {
        public SysReportService(KDServiceContext context)
        : base(context)
        {
        }

        public global::System.Data.DataTable GetData(string tableName, int startRow, int endRow, string orderInfo = null)
        {
            // The row range and orderInfo go through untouched; when the caller leaves out
            // orderInfo, null is what the helper receives.
            return Kingdee.BOS.ServiceHelper.SysReportServiceHelper.GetData(base.KDContext.Session.AppContext
, tableName
, startRow
, endRow
, orderInfo);
        }

        public Kingdee.BOS.Core.Report.IReportData GetReportData(Kingdee.BOS.Core.Report.ReportServiceParameter parameter)
        {
            return Kingdee.BOS.ServiceHelper.SysReportServiceHelper.GetReportData(parameter);
        }

        public Kingdee.BOS.Core.Report.IMoveReport GetListAndReportData(Kingdee.BOS.Core.Report.MoveReportServiceParameter parameter)
        {
            return Kingdee.BOS.ServiceHelper.SysReportServiceHelper.GetListAndReportData(parameter);
        }

        public Kingdee.BOS.Core.Report.ITreeReport GetTreeReportData(Kingdee.BOS.Core.Report.ReportServiceParameter parameter)
        {
            return Kingdee.BOS.ServiceHelper.SysReportServiceHelper.GetTreeReportData(parameter);
        }

        public Kingdee.BOS.Core.Report.IReportData GetExportData(Kingdee.BOS.Core.Report.ReportServiceParameter parameter)
        {
            return Kingdee.BOS.ServiceHelper.SysReportServiceHelper.GetExportData(parameter);
        }

        public Kingdee.BOS.Core.Report.MoveRptAllPage ExportMoveRptAllPage(Kingdee.BOS.Core.Report.MoveReportServiceParameter parameter)
        {
            return Kingdee.BOS.ServiceHelper.SysReportServiceHelper.ExportMoveRptAllPage(parameter);
        }

        /// <summary>
        /// DropTempTable and CloseReportInstance return nothing, so an exception thrown by the
        /// helper is the only failure signal the caller gets.
        /// </summary>
        public void DropTempTable(Kingdee.BOS.Core.Report.ReportServiceParameter parameter)
        {
            Kingdee.BOS.ServiceHelper.SysReportServiceHelper.DropTempTable(parameter);
        }

        public void CloseReportInstance(Kingdee.BOS.Core.Report.ReportServiceParameter parameter)
        {
            Kingdee.BOS.ServiceHelper.SysReportServiceHelper.CloseReportInstance(parameter);
        }

        public Kingdee.BOS.Core.Report.IPivotGridReport GetCrossReportData(Kingdee.BOS.Core.Report.ReportServiceParameter parameter)
        {
            return Kingdee.BOS.ServiceHelper.SysReportServiceHelper.GetCrossReportData(parameter);
        }

    }
}



namespace Kingdee.BOS.ServiceFacade.ServicesStub.ScheduleService
{
    /// <summary>
    /// Schedule facade. The context comes in as an argument instead of being read from the service
    /// session, and it is passed on to PaaSScheduleServiceHelper with the other arguments.
    /// </summary>
    public class PaaSScheduleService : Kingdee.BOS.ServiceFacade.KDServiceFx.KDBaseService
    {
        public PaaSScheduleService(KDServiceContext context)
        : base(context)
        {
        }

        public global::System.Collections.Generic.IList<Kingdee.BOS.Core.Schedule> GetAllScheduleList(Kingdee.BOS.Context ctx, global::System.Collections.Generic.List<string> lstProvider)
        {
            return Kingdee.BOS.ServiceHelper.PaaSScheduleServiceHelper.GetAllScheduleList(ctx
, lstProvider);
        }

        public bool RunSchedule(Kingdee.BOS.Context ctx, Kingdee.BOS.Core.Schedule schedule)
        {
            Kingdee.BOS.ServiceHelper.PaaSScheduleServiceHelper.RunSchedule(ctx
, schedule);
            // True is returned once the helper returns normally. A failure in the helper surfaces
            // as an exception, so this method never returns false.
            return true;
        }

        public bool IsRemoteServerConnect()
        {
            // Returns the constant true without calling anything, so a caller reaching this method
            // gets true.
            return true;
        }

        public bool InitSchedule(Kingdee.BOS.Context ctx, global::System.Collections.Generic.List<string> services)
        {
            Kingdee.BOS.ServiceHelper.PaaSScheduleServiceHelper.InitSchedule(ctx
, services);
            // As with RunSchedule, the result is always true and helper failures surface only as
            // exceptions.
            return true;
        }

    }
}

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// Routes calls by a service key and a publisher through ServiceRouteEngine. AgentInvoke also
    /// builds a client proxy for the routed interface and forwards the call to it.
    /// </summary>
    public class ServiceGateway : KDBaseService
    {

        public ServiceGateway(KDServiceContext context)
        :base(context)
        {
        }

        public ServiceRouteItem GetRouteItem(String key, String publisher)
        {
            // Returns whatever route item the engine has registered for this key and publisher
            // pair.
            return ServiceRouteEngine.GetRouteItem(key, publisher);
        }

        public String GetServiceUri(Kingdee.BOS.Context ctx, String key, String publisher)
        {
            // The URI comes from the route engine using only key and publisher.
            return ServiceRouteEngine.GetServiceUri(key, publisher);
        }

        public ResultInfo<String> AgentInvoke(String service, String method, String publiser, params object[] args)
        {
            // The route item supplies two things used below: the interface type name used to build
            // the proxy, and the URI the proxy is pointed at.
            var router = ServiceRouteEngine.GetRouteItem(service, publiser);
         
            // Type.GetType resolves the route's interface name, and its assembly-qualified name
            // selects which proxy the factory returns for this publisher.
            var proxy = KDServiceClientFx.AbstractClientProxyFactory.GetService(Type.GetType(router.Interface).AssemblyQualifiedName, publiser);
            // HostURL must be set before either invoke branch below so the call goes to the routed
            // address.
            proxy.HostURL = router.Uri;
            // In WCF mode, service, method, publisher and args are all handed to the proxy's
            // AgentInvoke. In any other mode, only the method name and args are passed to
            // Invoke<String>.
            if (proxy.Mode == Kingdee.BOS.ServiceFacade.KDServiceClientFx.RouterMode.WcfServiceMode)
            {
                return proxy.AgentInvoke(service, method, publiser, args);
            }
            else
            {
                return proxy.Invoke<String>(method, args);
            }
            
        }

    }
}

namespace Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest
{
    /// <summary>
    /// 执行单元自动化测试的抽象类，所有的自动化测试ActionType都将继承自该类
    /// </summary>
    public abstract class AbstractAutoTestOperation
    {
        //测试ActionType所使用的视图
        protected IDynamicFormView _view;

        //具体一条Action
        protected AutoTestActionItem _actionItem;

        //视图服务
        protected IDynamicFormViewService _viewService;

        //视图请求服务
        protected RequestService _requestService;

        //后一个
        protected string _nextStepActionType;

        //指向会话上下文，使用该上下文进行事务的提交和回滚
        protected Context _context;

        //测试结果
        private TestCaseResult _testResult;

        /// <summary>
        /// 构造函数，传入会话上下文，请求服务，视图及输入数据行
        /// </summary>
        /// <param name="Context"></param>
        /// <param name="RequestService"></param>
        /// <param name="view"></param>
        /// <param name="actionItem"></param>
        public AbstractAutoTestOperation(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
        {
            // The fields set here are shared by every Operation_* subclass. Execute reads the
            // view, action item and next action type, and Delay reads the item's Delay.
            _context = Context;
            _requestService = RequestService;
            _view = view;
            _actionItem = actionItem;
            // A direct cast: the view passed in must also implement IDynamicFormViewService, or
            // construction throws InvalidCastException.
            _viewService = (IDynamicFormViewService)view;
            _nextStepActionType = NextStepActionType;
        }

        /// <summary>
        /// 执行测试动作。所有的子类中都将实现该方法
        /// </summary>
        public abstract void Execute();

        /// <summary>
        /// 获取测试结果。测试动作执行完后调用
        /// </summary>
        /// <returns>测试结果</returns>
        public virtual TestCaseResult GetResult()
        {
            // Stays null until a subclass's Execute calls BuildTestResult, for example when
            // CheckActionError gets a null action list.
            return _testResult;
        }

        /// <summary>
        /// 延时，按照Action表中设置的等待时间等待执行
        /// </summary>
        public virtual void Delay()
        {
            // Delay is in seconds. A Delay of 3 sleeps 3000 milliseconds, and 0 only yields the
            // thread.
            System.Threading.Thread.Sleep(_actionItem.Delay * 1000);
        }

        protected void CheckActionError(string ActionName, JSONArray actions)
        {
            // With a null action list, no result is built and _testResult keeps its previous
            // value.
            if (actions != null)
            {
                //检查是否调用了ShowErrMsg服务显示错误信息
                JSONObject objAction = actions.FirstOrDefault(o => ((JSONObject)o)["actionname"].Equals("ShowErrMsg")) as JSONObject;
                // Only the first action named ShowErrMsg is checked. Any entry that is not a
                // JSONObject makes the cast inside the lambda throw.
                if (objAction != null)
                {
                    // Only the first params entry is read for errorTitle; the failure message is
                    // that entry's text.
                    var objParam = (JSONObject)((JSONArray)objAction["params"])[0];
                    // A ShowErrMsg action found among the view's pending actions marks this step
                    // as failed.
                    BuildTestResult(ActionName, false, (string)objParam["errorTitle"]);
                    return;
                }
                // Success is recorded with an empty message, which BuildTestResult replaces with
                // its localized default success text.
                BuildTestResult(ActionName, true, "");
            }
        }

        protected void BuildTestResult(string actionName, bool completed, string msg = "")
        {
            // The default text is used only for a success with an empty message. A failure with an
            // empty message keeps the empty string.
            if (completed && msg == "")
            {
                msg = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.UnitTest);
            }
            // Each call replaces the stored result, so only the last check made during one Execute
            // is reported.
            _testResult = new TestCaseResult()
            {
                Name = actionName,
                MethodName = "AutoTest",
                Completed = completed,
                Message = msg
            };
        }

        //检查弹出提示信息，点击确定，点击否
        protected void CheckConfirm(int returnOption)
        {
            string actionName = "showConfirm";
            string dataKey = "id";

            //获取弹出信息
            string caption = "";
            // The confirm dialog is found among the view's pending actions; with none pending,
            // nothing is confirmed and no error is raised.
            JSONArray actions = _viewService.GetActions();
            if (actions == null)
            {
                return;
            }
            JSONObject objAction = actions.FirstOrDefault(o => ((JSONObject)o)["actionname"].Equals(actionName)) as JSONObject;
            if (objAction != null)//找到showconfirm的服务    
            {
                // Only the first params entry is read. Its "id" value names the dialog passed to
                // AfterConfirm.
                var objParam = ((JSONArray)objAction["params"])[0] as JSONObject;
                if (objParam.ContainsKey(dataKey))
                {
                    caption = objParam[dataKey] as string;//获取到button的key
                }
                else
                {
                    // A showConfirm entry without "id" aborts the step with that entry's "msg"
                    // text as the exception message.
                    throw new ApplicationException(objParam["msg"].ToString());
                }
                // A blank id skips AfterConfirm, so the dialog is left unanswered and no exception
                // is thrown.
                if (string.IsNullOrWhiteSpace(caption))//caption空
                {
                    return;
                }
            }
            else
            {
                // Raised when no showConfirm action is pending. The message shows the requested
                // return option, such as 1.
                string msg = string.Format(ResManager.LoadKDString("按钮键值{0}不存在", "002099030027340", SubSystemType.UnitTest), returnOption);
                throw new ApplicationException(msg);
            }


            // Answers the pending dialog with the numeric option that Operation_ClickConfirmButton
            // parsed from FieldValue.
            _viewService.AfterConfirm(caption, returnOption);
        }

        //检查值是否等于预期值
        protected void CheckValueEqual(string ActionName, object RealValue, object expectValue, string NoMatchMsg = "")
        {
            //比较值，若是decimal则以decimal的方式比较
            bool CheckResult = false;
            // Both values must be non-null, since each path calls a method on them. Decimals
            // compare by numeric value, so a real 12.50m matches an expected "12.5".
            if (RealValue.GetType() == typeof(decimal))
            {
                CheckResult = RealValue.Equals(Convert.ToDecimal(expectValue));
            }
            else
            {
                // Everything else is compared as text, ignoring case. For example, a real true
                // becomes "True" and matches an expected "true" or "TRUE".
                CheckResult = RealValue.ToString().Equals(expectValue.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            if (!CheckResult)
            {
                if (NoMatchMsg == "")
                {
                    // The default mismatch text puts the expected value first and the real value
                    // second.
                    NoMatchMsg = string.Format(ResManager.LoadKDString("不匹配，期望值为{0}，但实际值为{1}", "002099030026193", SubSystemType.UnitTest), expectValue.ToString(), RealValue.ToString());
                }
                BuildTestResult(ActionName, false, NoMatchMsg);
                return;
            }
            BuildTestResult(ActionName, true, ResManager.LoadKDString("匹配", "002099030026286", SubSystemType.UnitTest));
        }

        /// <summary>
        /// A failed parse leaves the out value at 0. "2" gives 2, while "abc", an empty string or
        /// null gives 0.
        /// </summary>
        public int TryParseToInt(string StrValue)
        {
            int intValue;
            int.TryParse(StrValue, out intValue);
            return intValue;
        }

    }
}


namespace Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest
{

    /// <summary>
    /// Wraps one test step. The constructor chooses the concrete operation from the action type,
    /// Execute runs it and then waits the item's delay, and GetResult reads the operation's stored
    /// result.
    /// </summary>
    public class AutoTestAction
    {
        //指向会话上下文，使用该上下文进行事务的提交和回滚
        private Context _context;
        //测试Action所使用的视图
        private IDynamicFormView _view;
        //自动测试操作对象
        private AbstractAutoTestOperation _testOperation;
        //写入数据的输入行
        private AutoTestActionItem _actionItem;
        //视图请求服务
        private RequestService _requestService;

        /// <summary>
        /// The ActionType of the step that follows this one. Operation_ClickMenu reads it to decide
        /// whether to check for errors.
        /// </summary>
        private string _nextStepActionType;
        /// <summary>
        /// 构造函数，传入会话上下文，视图及输入行，构造时同时构造自动化操作的实现
        /// </summary>
        /// <param name="view"></param>
        /// <param name="actionItem"></param>
        public AutoTestAction(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
        {
            _context = Context;
            _requestService = RequestService;
            _view = view;
            _actionItem = actionItem;
            _nextStepActionType = NextStepActionType;
            // Must come after the assignments above, because GetTestOperation passes those fields
            // to the operation's constructor.
            _testOperation = GetTestOperation(actionItem.ActionType);
        }

        /// <summary>
        /// 执行自动化的测试
        /// </summary>
        public void Execute()
        {
            _testOperation.Execute();
            // The wait happens only after Execute returns normally; an exception from Execute
            // skips it.
            _testOperation.Delay();
        }

        public TestCaseResult GetResult()
        {
            return _testOperation.GetResult();
        }

        /// <summary>
        /// 根据操作类型实例化实现
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        private AbstractAutoTestOperation GetTestOperation(string actionType)
        {
            // The match is exact and case-sensitive. An action type that isn't listed, or is
            // written in another case, gives null.
            switch (actionType)
            {
                case "CLICKCONFIRMBUTTON":
                    return new Operation_ClickConfirmButton(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "CLICKENTITYROW":
                    return new Operation_ClickEntityRow(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "CLICKENTRYCELLBUTTON":
                    return new Operation_ClickEntryCellButton(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "CLICKBUTTON":
                    return new Operation_ClickButton(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "SETVALUE":
                    return new Operation_SetValue(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "CHECKVALUE":
                    return new Operation_CheckValue(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "CLICKMENU":
                    return new Operation_ClickMenu(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "CHECKENABLE":
                    return new Operation_CheckEnable(_context, _requestService, _view, _actionItem, _nextStepActionType);
                case "CHECKVISIBLE":
                    return new Operation_CheckVisible(_context, _requestService, _view, _actionItem, _nextStepActionType);
            }
            return null;
        }
    }

    #region 具体实施行的写入工作

    /// <summary>
    /// Writes the action item's value into the view model through one of three paths chosen by
    /// FieldCtlType. It then records success or failure from any error message the view has queued.
    /// </summary>
    public class Operation_SetValue : AbstractAutoTestOperation
    {
        public Operation_SetValue(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            //辅助资料
            if (_actionItem.FieldCtlType == 60523)
            {
                SetFlexItem(_actionItem, _view);
            }
            else if ((_actionItem.FieldCtlType == 13))
            {
                // Control type 13 sets the field by number text rather than by raw value.
                _view.Model.SetItemValueByNumber(_actionItem.FieldKey, _actionItem.FieldValue, _actionItem.RowNum);
            }
            else
            {
                object realValue = null;
                switch (_actionItem.FieldValueType)
                {
                    case 106:
                        // Value type 106 converts the text to decimal first, for example "3.50"
                        // becomes 3.50m. Text that cannot be converted throws FormatException.
                        realValue = Convert.ToDecimal(_actionItem.FieldValue);
                        break;
                    default:
                        realValue = _actionItem.FieldValue;
                        break;
                }

                _view.Model.SetValue(_actionItem.FieldKey, realValue, _actionItem.RowNum);
            }
            // Runs after every branch, so a value rejected by the form still fails the step
            // through its ShowErrMsg action.
            CheckActionError(_actionItem.ActionName, _viewService.GetActions());//针对值不合格的错误。
        }

        private void SetFlexItem(AutoTestActionItem AtAction, IDynamicFormView view)
        {
            // Opens the flex item editor for this field and row. The property values below are
            // then set on that editor's fields before its OK button is clicked.
            IDynamicFormViewService service = (IDynamicFormViewService)view;
            //弹出编辑核算页面。
            service.FlexTriggerClick(AtAction.FieldKey, "", AtAction.RowNum);
            //Item1:核算项目姓名，Item2:核算维度，Item3:核算项目
            //编辑在弹出确定之前，核算项类别-->核算项目-->核算项姓名，这样的顺序不可变。

            //清理参数数据
            string strParams = AtAction.FieldValue.Replace("，", ",");
            // Full-width commas and colons are normalised first, so "A：X，B：Y" becomes "A:X,B:Y"
            // and splits into the pairs "A:X" and "B:Y".
            strParams = strParams.Replace("：", ":");
            List<string> listProps = strParams.Split(',').ToList();
            //先更改核算项类别
            for (int i = 0; i <= listProps.Count - 1; i++)
            {
                // Each pair must contain a colon, or reading index 1 throws. The part before the
                // colon is a flex property name that is looked up for its flex number.
                string FlexName = GetFlexFieldName(listProps[i].Split(':')[0]);
                string PropValue = listProps[i].Split(':')[1];
                // The editor field key has the form $$FieldKey__FlexNumber. For field FAcct and
                // flex number N, it is "$$FAcct__N".
                view.Model.SetItemValueByNumber(string.Format("$${0}__{1}", AtAction.FieldKey, FlexName), PropValue, AtAction.RowNum);
            }
            //最后更改核算项名称。
            view.Model.SetItemValueByNumber(AtAction.FieldKey, AtAction.FieldValue, AtAction.RowNum);
            // Confirms the editor through its OK button, whose key is built from the same field
            // key.
            service.ButtonClick(string.Format("$${0}__BD_ACCTITEMEDITMETA____BTNOK", AtAction.FieldKey), "");
        }

        //根据核算项名字获取编码
        private string GetFlexFieldName(string FlexName)
        {
            // Finds the flex number by localized property name with a fixed FLOCALEID filter. The
            // name is bound as a parameter, not concatenated.
            string sql = @"select b.FFlexNumber from  T_BD_FLEXITEMPROPERTY_L a left join T_BD_FLEXITEMPROPERTY b on a.FID=b.FID
                              Where FNAME=@FNAME and FLOCALEID=2052  ";
            DynamicObjectCollection rs = DBServiceHelper.ExecuteDynamicObject(_context, sql, null, null, CommandType.Text, new SqlParam("@FNAME", KDDbType.String, FlexName));
            // Only the first matching row is used; with no match the method returns null.
            if (rs.Count() > 0)
                return rs[0]["FFlexNumber"].ToString();
            return null;
        }
    }

    #endregion


    #region 具体实施行的检查与执行

    /// <summary>
    /// Compares a model value with the expected text. Report models read from report titles or the
    /// report's data table, and other models use GetValue.
    /// </summary>
    public class Operation_CheckValue : AbstractAutoTestOperation
    {
        public Operation_CheckValue(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            //是报表的情况下处理，单据头或数据行
            var currModel = _view.Model;
            if (currModel is SysReportModel)
            {
                var reportModel = currModel as SysReportModel;
                if (_actionItem.EntityKey == "FBillHead")
                {
                    // First throws InvalidOperationException when no report title has this key.
                    ReportTitle reportTitle = reportModel.ReportTitles.First(p => p.TitleKey == _actionItem.FieldKey);
                    var str = reportTitle.TitleValue;
                    CheckValueEqual(_actionItem.ActionName, str, _actionItem.FieldValue);
                    return;
                }
                if (_actionItem.FieldKey == "~DynamicField~")
                {
                    // Finds the column whose caption equals FieldName. It writes that column's key
                    // back into the shared action item, so the item keeps the resolved key after
                    // this step.
                    ListHeader listHeader = (reportModel.ReportHeader as ListHeader).GetChilds().First(p => p.Caption.ToString() == _actionItem.FieldName);
                    _actionItem.FieldKey = listHeader.Key;
                }
                //获取原DataTable的值，再在子类中进行比较
                object sourceReportValue = reportModel.DataSource.Rows[_actionItem.RowNum][_actionItem.FieldKey];
                CheckValueEqual(_actionItem.ActionName, sourceReportValue, _actionItem.FieldValue);
            }
            else
            {
                //非报表(移动)的情况下，比较单据头或数据行
                object sourceModelValue = currModel.GetValue(_actionItem.FieldKey, _actionItem.RowNum);
                CheckValueEqual(_actionItem.ActionName, sourceModelValue, _actionItem.FieldValue);

            }

        }
    }


    public class Operation_ClickMenu : AbstractAutoTestOperation
    {
        public Operation_ClickMenu(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            // Clicks the main bar item named by FieldKey.
            _viewService.MainBarItemClick(_actionItem.FieldKey);
            // When the next step answers a confirm dialog, the step is marked successful without
            // reading the pending actions. The dialog's showConfirm action is then left for
            // CheckConfirm.
            if (_nextStepActionType == "CLICKCONFIRMBUTTON")
            {
                //下一个Acion是点击确认按钮并且不需要检查服务的返回信息则强制改按钮成功
                BuildTestResult(_actionItem.ActionName, true, "");
                return;
            }
            CheckActionError(_actionItem.ActionName, _viewService.GetActions());//针对菜单未绑定的错误。
        }
    }

    /// <summary>
    /// 在一个菜单点击事件之后如果弹出对话框，确认按钮的ActionType就是ClickConfirmButton
    /// 在菜单点击动作触发后如果接着是确认按钮，则表示菜单已经存在
    /// </summary>
    public class Operation_ClickConfirmButton : AbstractAutoTestOperation
    {
        /// <summary>
        /// FieldValue holds the return option as text. It is parsed with TryParseToInt, so text
        /// that isn't a number sends option 0.
        /// </summary>
        public Operation_ClickConfirmButton(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            CheckConfirm(TryParseToInt(_actionItem.FieldValue));
            // Runs after the dialog is answered, so an error queued in reply to the confirmation
            // fails this step.
            CheckActionError(_actionItem.ActionName, _viewService.GetActions());//针对菜单未绑定的错误。
        }
    }

    public class Operation_ClickEntityRow : AbstractAutoTestOperation
    {
        public Operation_ClickEntityRow(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            // Clicks the row given by RowNum in the entity named by EntityKey. Its result comes
            // from the view's pending actions like other click steps.
            _viewService.EntityRowClick(_actionItem.EntityKey, _actionItem.RowNum);
            CheckActionError(_actionItem.ActionName, _viewService.GetActions());
        }
    }

    public class Operation_ClickEntryCellButton : AbstractAutoTestOperation
    {
        public Operation_ClickEntryCellButton(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            // Clicks the button cell named by FieldKey in the given entity row.
            _viewService.EntryButtonCellClick(_actionItem.EntityKey, _actionItem.FieldKey, _actionItem.RowNum);
            CheckActionError(_actionItem.ActionName, _viewService.GetActions());
        }
    }

    /// <summary>
    /// 点击表体中的按钮或菜单
    /// </summary>
    public class Operation_ClickButton : AbstractAutoTestOperation
    {
        public Operation_ClickButton(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            // The second argument is passed as an empty string.
            _viewService.ButtonClick(_actionItem.FieldKey, "");
            CheckActionError(_actionItem.ActionName, _viewService.GetActions());//针对菜单未绑定的错误。
        }
    }

    public class Operation_CheckEnable : AbstractAutoTestOperation
    {
        public Operation_CheckEnable(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            // GetControl must find a control for FieldKey. Its Enabled flag is compared with
            // FieldValue converted to bool.
            bool realValue = _view.GetControl(_actionItem.FieldKey).Enabled;
            // Convert.ToBoolean accepts only "true" or "false" in any case, so other text throws
            // FormatException.
            CheckValueEqual(_actionItem.ActionName, realValue, Convert.ToBoolean(_actionItem.FieldValue));
        }
    }

    public class Operation_CheckVisible : AbstractAutoTestOperation
    {
        public Operation_CheckVisible(Context Context, RequestService RequestService, IDynamicFormView view, AutoTestActionItem actionItem, string NextStepActionType)
            : base(Context, RequestService, view, actionItem, NextStepActionType)
        {
        }

        public override void Execute()
        {
            // Same pattern as Operation_CheckEnable, but reading the control's Visible flag.
            bool realValue = _view.GetControl(_actionItem.FieldKey).Visible;
            CheckValueEqual(_actionItem.ActionName, realValue, Convert.ToBoolean(_actionItem.FieldValue));
        }
    }
    #endregion
}


namespace Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest
{
    /// <summary>
    /// 自动化测试Action类
    /// </summary>
    internal sealed class PlugInTestAction
    {
        // 单据控制插件
        public IUnitTestPlugIn PlugIn;
        // 单据控制插件中的某个方法
        public MethodInfo Method;
        // 方法执行名
        public string Name;
        // 方法的执行顺序
        public int ExecuteSeq;

        /// <summary>
        /// Read from TestMethodAttribute.NextMethodWaitTime; 0 when the attribute supplies nothing.
        /// </summary>
        public int NextMethodWaitTime;

        /// <summary>
        /// 从指定的单据控制插件安装包中检索测试方法，没有进行测试标记的方法将被忽略
        /// </summary>
        /// <param name="plugin">单据控制插件</param>
        /// <returns>单据控制插件包含的方法</returns>
        public static PlugInTestAction[] Search(IUnitTestPlugIn plugin)
        {
            // A null plug-in gives an empty array instead of an exception.
            if (plugin == null)
            {
                return new PlugInTestAction[0];
            }
            List<PlugInTestAction> methods = new List<PlugInTestAction>();
            // Instance methods of both visibilities are searched; static methods are not.
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
            MethodInfo[] infos = plugin.GetType().GetMethods(flags);
            foreach (var info in infos)
            {
                //判断插件的方法前面是否有“TestMethodAttribute”标记属性，如果没有就不构造Action
                if (!info.IsDefined(typeof(TestMethodAttribute), false)) continue;
                if (info.IsGenericMethod) continue;
                // Only methods without parameters are kept, since Execute invokes them with an
                // empty argument array.
                if (info.GetParameters().Length != 0) continue;
                methods.Add(new PlugInTestAction
                {
                    Name = GetDisplayName(info),
                    PlugIn = plugin,
                    Method = info,
                    ExecuteSeq = GetExecuteSeq(info),
                    NextMethodWaitTime = GetNextMethodWaitTime(info)
                });
            }
            // OrderBy is a stable sort, so methods with ExecuteSeq 2, 1, 1 run as the two 1s
            // first, in the order reflection returned them, and then the 2.
            return methods.OrderBy(p => p.ExecuteSeq).ToArray();
        }

        /// <summary>
        /// 执行方法及其校验
        /// </summary>
        public void Execute()
        {
            // 清空测试结果列表
            this.PlugIn.UnitTestResult.Clear();
            // Results from the previous method are cleared first, so UnitTestResult holds only
            // this method's entries. An exception in the method arrives wrapped in
            // TargetInvocationException.
            Method.Invoke(PlugIn, new object[0]);
        }

        /// <summary>
        /// 获取方法名
        /// </summary>
        /// <param name="method">反射得到的方法对象</param>
        /// <returns>方法名字符串</returns>
        private static string GetDisplayName(MethodInfo method)
        {
            string name = null;
            // The first DisplayNameAttribute wins. A missing attribute or empty text falls back to
            // the reflected method name.
            object[] ps = method.GetCustomAttributes(typeof(DisplayNameAttribute), true);
            if (ps != null && ps.Length > 0)
            {
                name = ((DisplayNameAttribute)ps[0]).DisplayName;
            }
            if (string.IsNullOrEmpty(name))
            {
                name = method.Name;
            }
            return name;
        }

        /// <summary>
        /// 获取方法执行顺序
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private static int GetExecuteSeq(MethodInfo method)
        {
            int seq = 0;
            // Takes ExecuteSeq from the first TestMethodAttribute found; 0 when none is found.
            object[] ps = method.GetCustomAttributes(typeof(TestMethodAttribute), true);
            if (ps != null && ps.Length > 0)
            {
                seq = ((TestMethodAttribute)ps[0]).ExecuteSeq;
            }
            return seq;
        }

        /// <summary>
        /// 获取当前测试方法完成之后，等待多久执行下一个测试方法
        /// 如果没设置，则不等待，直接是执行下一个测试方法
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private static int GetNextMethodWaitTime(MethodInfo method)
        {
            int waitTime = 0;
            // Reads the same attribute as GetExecuteSeq, so both values come from one
            // TestMethodAttribute.
            object[] ps = method.GetCustomAttributes(typeof(TestMethodAttribute), true);
            if (ps != null && ps.Length > 0)
            {
                waitTime = ((TestMethodAttribute)ps[0]).NextMethodWaitTime;
            }
            return waitTime;
        }
    }
}


namespace Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest
{
    /// <summary>
    /// Adds no members, so it behaves exactly like AbstractUnitTestPlugIn.
    /// </summary>
    public class DefaultUnitTestPlugIn : AbstractUnitTestPlugIn
    {

    }
}
