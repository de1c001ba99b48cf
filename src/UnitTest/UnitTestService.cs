/*
 * Runs an automated smoke test against one dynamic form and stores the outcome as a unit-test
 * result record. TestObjectAction reads the JSON request, may load a test plug-in, then runs
 * ExecuteTestCase. ExecuteTestCase fetches the form configuration, requests the UI metadata, loads
 * the data and then runs the functional tests. Those tests come either from the plug-in's actions
 * or from action rows read from the auto-test tables. Every step appends a TestCaseResult to the
 * shared TestResult. SaveTestResult then writes TestResult with one detail row per case, so
 * TestResult must be created before any step runs.
 */
using Kingdee.BOS.JSON;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Kingdee.BOS;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.ServicesStub.BusinessData;
using Kingdee.BOS.ServiceFacade.ServicesStub.Metadata;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.UnitTest;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core;
using Kingdee.BOS.Web.List;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Web;
using System.Text;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.ReportFilter;
using System.Threading;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.UnitTest
{
	public class UnitTestService : KDBaseService, ITestService
	{
		/// <summary>
		/// Holds the result form's metadata, loaded on the first save. Being static, it is shared
		/// by every instance of the service.
		/// </summary>
		static FormMetadata _unitTestResultMeta = null;
		/// <summary>
		/// Session key used for every CommonSession.GetCurrent lookup, so all views opened here
		/// live in the same session manager.
		/// </summary>
		static string unittestUserToken = "unittestUserToken";
		static string metadataServiceName = "FormMetaDataService";
		/// <summary>
		/// Service used by GetView to load data for a page that is not yet in the session.
		/// </summary>
		static string formControllerServiceName = "service100";
		static string SysReportFilterServiceName = "SysReportFilterService";
		/// <summary>
		/// Copied from the request's "billno" and written as BillNo when the result is saved.
		/// </summary>
		string _strBillNo;
		/// <summary>
		/// Page of the form currently under test. SwitchToNewView replaces it, and child views are
		/// matched against it as their parent.
		/// </summary>
		string _currentPageId = string.Empty;
		/// <summary>
		/// Stays empty unless a plug-in was created and the request carried AutoTestEntryID. When
		/// non-empty, TestFunction runs the database-driven actions instead of plug-in actions.
		/// </summary>
		string AutoTestEntryID = string.Empty;
		DFormConfig _currentFormConfig;
		DFormConfig _currentChildFormConfig;
		/// <summary>
		/// Action being executed. GetActionObj overwrites it for each row, including rows of a
		/// nested child run.
		/// </summary>
		AutoTestActionItem AtAction;
		public UnitTestService(KDServiceContext context) : base(context)
		{

		}

		/// <summary>
		/// Resolved from the current context on every access rather than being stored.
		/// </summary>
		RequestService RequestService { get { return RequestService.GetInstance(this.KDContext); } }
		TestObjectResult TestResult { get; set; }
		IUnitTestPlugIn UnitTestPlugIn { get; set; }
		/// <summary>
		/// TestResult is created first because CreateTestPlugIn may add a failure entry to it. The
		/// result record is saved before the same object is returned.
		/// </summary>
		public TestObjectResult TestObjectAction(string para)
		{
			TestResult = new TestObjectResult();
			// The metadata service is registered in the test session before any form service call
			// that needs it.
			BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager.AddService(FormConst.FORM_METADATASERVICE, typeof(Kingdee.BOS.Web.DynamicForm.DynamicFormMetaDataService));
			JSONObject jsPara = KDObjectConverter.DeserializeObject<JSONObject>(para);
			string strBillNo = (string)jsPara["billno"];
			_strBillNo = strBillNo;

			string testPlugIn = jsPara["testplugin"] == null ? "" : jsPara["testplugin"].ToString();
			if (testPlugIn.Length > 0)
			{
				// Only the first ';'-separated class name is used. CreateTestPlugIn falls back to
				// a default plug-in, so a non-empty name always yields an instance.
				UnitTestPlugIn = CreateTestPlugIn(testPlugIn.Split(';')[0]);
				if (UnitTestPlugIn != null)
				{
					object o;
					if (jsPara.TryGetValue("AutoTestEntryID", out o))
					{
						AutoTestEntryID = o.ToString();
					}
					UnitTestPlugIn.OnCreatePlugIn(new UnitTestContext(this.KDContext.Session.AppContext));
				}
			}
			object formIdValue = null;
			// A request may spell the key "FormId". Its value is copied to "formID", which is the
			// key read below.
			if (jsPara.TryGetValue("FormId", out formIdValue))
			{
				jsPara["formID"] = formIdValue;
			}
			string formID = (string)jsPara["formID"];
			TestResult.ObjectTypeId = formID;

			ExecuteTestCase(jsPara, formID);

			SaveTestResult();

			return TestResult;
		}
		/// <summary>
		/// Later steps run only when earlier ones succeed. A null configuration stops everything,
		/// and a cancelled one is recorded as a completed case. TestFunction runs only if both the
		/// UI metadata and LoadData steps pass.
		/// </summary>
		void ExecuteTestCase(JSONObject jsPara, string formId)
		{
			JSONObject configResult = TestGetDynamicFormConfig(jsPara, formId);
			if (configResult == null)
				return;
			if (configResult.GetBool(FormConst.Cancel))
			{
				TestCaseResult result = new TestCaseResult()
				{
					Name = ResManager.LoadKDString("获取动态表UI元数据,被取消", "002099030015559", SubSystemType.BOS) + configResult.GetString(FormConst.CancelMessage),
					MethodName = "TestGetUIMCancel",
					Completed = true,
					Message = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.BOS)
				};
				TestResult.TestCaseResults.Add(result);
				return;
			}
			DFormConfig dformConfig = new DFormConfig(configResult, "2052");
			_currentPageId = dformConfig.PageId;
			_currentFormConfig = dformConfig;
			if (TestGetUIMetadata(dformConfig)
				&& TestLoadData(dformConfig.ServiceName, dformConfig.PageId))
			{
				TestFunction(dformConfig.PageId);
			}
			// Cleanup runs whether or not the tests passed. The view is closed if it exists, and
			// the form is then closed through the request service.
			IDynamicFormView view = ViewManager.GetView(BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager, dformConfig.PageId);
			if (view != null)
				view.Close();
			RequestService.CloseForm(dformConfig.ServiceName, dformConfig.PageId);
		}
		/// <summary>
		/// Any exception while saving is caught and discarded, so TestObjectAction still returns
		/// the in-memory results.
		/// </summary>
		void SaveTestResult()
		{
			try
			{
				if (_unitTestResultMeta == null)
				{
					MetadataService metadataService = new MetadataService(this.KDContext);
					_unitTestResultMeta = (FormMetadata)metadataService.Load("BOS_UnitTestResult", true);
				}
				DynamicObject unitTestResultObj = new DynamicObject(_unitTestResultMeta.BusinessInfo.GetDynamicObjectType());
				unitTestResultObj["BillNo"] = _strBillNo;

				unitTestResultObj["ObjectTypeId_Id"] = TestResult.ObjectTypeId;
				unitTestResultObj["AllNormal"] = TestResult.Completed ? 1 : 0;
				unitTestResultObj["Datetime"] = TestResult.Datetime;

				// SubSystemId is normally set by TestFunction from the view. When no view was
				// reached, it is looked up from the object type table by the form id.
				if (StringUtils.IsEmpty(TestResult.SubSystemId))
				{
					string sql = "select FSUBSYSID from T_META_OBJECTTYPE where FID=@FID";
					List<SqlParam> sqlParams = new List<SqlParam>();
					sqlParams.Add(new SqlParam("@FID", KDDbType.AnsiString, TestResult.ObjectTypeId));
					using (IDataReader reader = DBServiceHelper.ExecuteReader(this.KDContext.Session.AppContext, sql, sqlParams))
					{
						if (reader.Read())
						{
							TestResult.SubSystemId = Kingdee.BOS.Util.DBReaderUtils.GetValue<string>(reader, "FSUBSYSID");
						}
						reader.Close();
					}
				}
				unitTestResultObj["SubSystemId_Id"] = TestResult.SubSystemId;

				DynamicObject detailObj = null;
				var details = unitTestResultObj["UnitTestResultDetail"] as DynamicObjectCollection;
				// Each TestCaseResult becomes one detail row of the "FEntity" entry, in the order
				// the cases were added.
				foreach (var subResult in TestResult.TestCaseResults)
				{
					detailObj = new DynamicObject(_unitTestResultMeta.BusinessInfo.GetEntity("FEntity").DynamicObjectType);
					detailObj["StartDatetime"] = subResult.StartDateTime;
					detailObj["EndDatetime"] = subResult.EndDateTime;
					detailObj["TimeConsume"] = subResult.GetTimeConsume();
					detailObj["Result"] = subResult.Message;
					detailObj["Completed"] = subResult.Completed ? 1 : 0;
					detailObj["Function"] = subResult.Name;
					detailObj["FunctionName"] = subResult.MethodName;
					details.Add(detailObj);
				}
				BusinessDataService businessDataService = new BusinessDataService(this.KDContext);
				businessDataService.Save(unitTestResultObj);
			}
			catch
			{
			}
		}
		/// <summary>
		/// Records the form's subsystem and runs the list fetch check. It then runs either plug-in
		/// actions (no AutoTestEntryID) or the configured auto-test actions. A missing view is
		/// recorded as a failed case.
		/// </summary>
		void TestFunction(string pageId)
		{
			IDynamicFormViewService viewService = (IDynamicFormViewService)ViewManager.GetView(Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager, pageId);
			if (viewService != null)
			{
				TestResult.SubSystemId = ((IDynamicFormView)viewService).BillBusinessInfo.GetForm().SubsysId;
				TestListGetData(viewService);
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(AutoTestEntryID))
				{
					CallTestPlugIn(viewService);
				}
				else
				{
					RunAutoTestAction(false);
				}
			}
			else
			{
				TestCaseResult result = new TestCaseResult()
				{
					Name = ResManager.LoadKDString("表单业务功能测试", "002099030015565", SubSystemType.BOS),
					MethodName = "TestFunction",
					Completed = false,
					Message = ResManager.LoadKDString("表单视图模型未找到", "002099030015568", SubSystemType.BOS),
				};
				TestResult.TestCaseResults.Add(result);
			}
		}
		/// <summary>
		/// The plug-in receives this service as its ITestService, so its actions can call
		/// SwitchToNewView and GetView. Each action discovered by PlugInTestAction.Search becomes
		/// one result entry. The loop stops early once the plug-in reports itself aborted.
		/// </summary>
		void CallTestPlugIn(IDynamicFormViewService viewService)
		{
			if (this.UnitTestPlugIn == null)
				return;
			this.UnitTestPlugIn.Initialize(viewService, this, this.RequestService);
			TestCaseResult result;
			PlugInTestAction[] actions = PlugInTestAction.Search(this.UnitTestPlugIn);

			foreach (PlugInTestAction action in actions)
			{
				if (UnitTestPlugIn.IsAborted())
					break;
				result = new TestCaseResult()
				{
					Name = action.Name,
					MethodName = action.Method.Name,
				};
				try
				{
					action.Execute();
					result.Completed = true;
					result.Message = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.BOS);
					// The wait before the next action is applied only after a successful run. A
					// failing action proceeds immediately.
					if (action.NextMethodWaitTime > 0)
					{
						System.Threading.Thread.Sleep(action.NextMethodWaitTime);
					}
				}
				catch (Exception ex)
				{
					result.Message = GetExceptionMessage(ex);
					result.Completed = false;
				}
				// Any extra text the plug-in has gathered in UnitTestResult is appended to this
				// action's message, one entry per line.
				if (!ListUtils.IsEmpty(UnitTestPlugIn.UnitTestResult))
				{
					string otherResult = string.Join(Environment.NewLine, UnitTestPlugIn.UnitTestResult);
					result.Message = result.Message + Environment.NewLine + otherResult;
				}

				TestResult.TestCaseResults.Add(result);
			}
			// After all actions, the plug-in may add or adjust cases on the whole result.
			UnitTestPlugIn.CustomTest(TestResult);
		}
		/// <summary>
		/// Resolves the class name with Type.GetType. Types that do not implement IUnitTestPlugIn,
		/// or that are abstract or interfaces, count as not found and produce a failed "load
		/// plug-in" entry. DefaultUnitTestPlugIn is instantiated instead, and also when the name is
		/// empty.
		/// </summary>
		IUnitTestPlugIn CreateTestPlugIn(string plugInClass)
		{
			Type plugInType = null;
			if (!StringUtils.IsEmpty(plugInClass))
			{
				plugInType = Type.GetType(plugInClass);
				if (plugInType != null
					&& (!typeof(IUnitTestPlugIn).IsAssignableFrom(plugInType) || plugInType.IsAbstract || plugInType.IsInterface))
				{
					plugInType = null;
				}
				if (plugInType == null)
				{
					TestCaseResult result = new TestCaseResult();
					result.Name = ResManager.LoadKDString("加载测试插件", "002099030015571", SubSystemType.BOS);
					result.MethodName = "CallTestPlugIn";
					result.Message = string.Format(ResManager.LoadKDString("加载测试插件“{0}”失败", "002099030015574", SubSystemType.BOS), plugInClass);
					result.Completed = false;
					TestResult.TestCaseResults.Add(result);
				}

			}
			if (plugInType == null)
			{
				plugInType = typeof(DefaultUnitTestPlugIn);
			}
			IUnitTestPlugIn unitTestPlugIn = (IUnitTestPlugIn)Activator.CreateInstance(plugInType);
			return unitTestPlugIn;
		}
		/// <summary>
		/// A ServiceException gives its last error message. Otherwise an inner exception's message
		/// plus its stack trace is preferred over the outer message.
		/// </summary>
		string GetExceptionMessage(Exception ex)
		{
			if (ex is ServiceException)
			{
				return ((ServiceException)ex).GetLastErrorMessage();
			}
			else if (ex.InnerException == null)
				return ex.Message;
			else
				return string.Format("{0}\r\n{1}", ex.InnerException.Message, ex.InnerException.StackTrace);
		}
		#region 接口实现
		/// <summary>
		/// Closes the page currently under test, then opens the form described by the parameters
		/// and loads its data. On success it becomes the new current form and its view is returned.
		/// A cancelled or failed open returns null.
		/// </summary>
		public IDynamicFormView SwitchToNewView(DynamicFormShowParameter para)
		{
			if (_currentFormConfig != null)
				RequestService.CloseForm(_currentFormConfig.ServiceName, this._currentPageId);
			JSONObject configResult = TestGetDynamicFormConfig(para.CreateWebParams(), para.FormId);
			if (configResult != null)
			{
				if (configResult.GetBool(FormConst.Cancel))
					return null;
				DFormConfig dformConfig = new DFormConfig(configResult, "2052");
				_currentFormConfig = dformConfig;
				_currentPageId = dformConfig.PageId;
				if (TestLoadData(dformConfig.ServiceName, dformConfig.PageId))
					return ViewManager.GetView(Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager, dformConfig.PageId);
			}
			return null;
		}

		/// <summary>
		/// Returns the view from the test session. If it is not there yet, LoadData is called on
		/// the form controller service and the lookup is retried once.
		/// </summary>
		public IDynamicFormView GetView(string pageId)
		{
			IDynamicFormView view = ViewManager.GetView(Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager, pageId);
			if (view == null && TestLoadData(formControllerServiceName, pageId))
			{
				view = ViewManager.GetView(Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager, pageId);
			}
			return view;
		}
		#endregion
		#region 测试动态表单
		/// <summary>
		/// Forms whose element type is 500 return true without a list fetch. Other list views fetch
		/// rows 0 to 25 of "FList", and the outcome is recorded. Non-list views pass without a
		/// recorded case.
		/// </summary>
		bool TestListGetData(IDynamicFormViewService viewService)
		{
			//报表类,仅检查元数据是否正确
			IDynamicFormView dynamicView = viewService as IDynamicFormView;
			if (dynamicView != null && dynamicView.BillBusinessInfo != null && dynamicView.BillBusinessInfo.GetForm().ElementType == 500)
			{
				return true;
			}
			if (viewService is IListViewService)
			{
				TestCaseResult result = new TestCaseResult()
				{
					Name = ResManager.LoadKDString("测试列表取数", "002099030022875", SubSystemType.BOS),
					MethodName = "TestListGetData",
				};
				try
				{
					if (viewService is ListView)
					{
						((ListView)viewService).Model.FilterParameter = ((ListView)viewService).Model.FilterParameter;
					}
					viewService.GetEntryData("FList", 0, 25, null);
					result.Completed = true;
					result.Message = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.BOS);
				}
				catch (Exception ex)
				{
					result.Completed = false;
					result.Message = string.Format(ResManager.LoadKDString("列表取数功能测试失败:{0}", "002099030022876", SubSystemType.BOS), GetExceptionMessage(ex));
				}
				TestResult.TestCaseResults.Add(result);
				return result.Completed;
			}
			return true;
		}
		/// <summary>
		/// An empty LoadUrl is reported as a failed case. Otherwise the URL is split on '?', and
		/// the servicename, methodname, pageid and paramdata values are taken from its
		/// '&amp;'-separated part. paramdata is URL-decoded and deserialized as a JSON list that
		/// becomes the call arguments.
		/// </summary>
		bool TestGetUIMetadata(DFormConfig dformConfig)
		{
			TestCaseResult result = new TestCaseResult()
			{
				Name = ResManager.LoadKDString("获取动态表UI元数据", "002099030022877", SubSystemType.BOS),
				MethodName = "TestGetUIMetadata",
			};
			try
			{
				if (string.IsNullOrWhiteSpace(dformConfig.LoadUrl))
				{
					throw new Exception(ResManager.LoadKDString("配置的UI元数据Url为空", "002099030022878", SubSystemType.BOS));
				}
				string url = StringUtils.GetString(dformConfig.LoadUrl, 2, "?");
				string serviceName = StringUtils.GetStringEx(url, "servicename", "&");
				string methodName = StringUtils.GetStringEx(url, "methodname", "&");
				string pageId = StringUtils.GetStringEx(url, "pageid", "&");
				string paramData = StringUtils.GetStringEx(url, "paramdata", "&");
				List<object> paramList = KDObjectConverter.DeserializeObject<List<object>>(this.KDContext.WebContext.Context.Server.UrlDecode(paramData));
				object[] parameters = paramList.ToArray();
				JSONObject ret = (JSONObject)RequestService.CallDynamicFormService(serviceName, pageId, methodName, parameters);
				CheckError(ret);
				result.Completed = true;
				result.Message = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.BOS);
			}
			catch (Exception ex)
			{
				result.Completed = false;
				result.Message = GetExceptionMessage(ex);
			}
			finally
			{
				// The result is added in finally, so both success and failure are recorded exactly
				// once.
				TestResult.TestCaseResults.Add(result);
			}
			return result.Completed;
		}
		bool TestLoadData(string serviceName, string pageId)
		{
			TestCaseResult tempResult = new TestCaseResult()
			{
				Name = ResManager.LoadKDString("绑定动态表单数据", "002099030022879", SubSystemType.BOS),
				MethodName = "TestLoadData",
			};
			try
			{
				CheckError(RequestService.CallDynamicFormService(serviceName, pageId, "LoadData"));
				tempResult.Completed = true;
				tempResult.Message = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.BOS);
			}
			catch (Exception ex)
			{
				tempResult.Completed = false;
				tempResult.Message = GetExceptionMessage(ex);
			}
			finally
			{
				TestResult.TestCaseResults.Add(tempResult);
			}
			return tempResult.Completed;
		}
		/// <summary>
		/// Asks the metadata service for the form configuration and records the outcome. Failure
		/// returns null, which makes ExecuteTestCase stop and SwitchToChildView return null.
		/// </summary>
		JSONObject TestGetDynamicFormConfig(JSONObject jsPara, string formId)
		{
			TestCaseResult tempResult = new TestCaseResult()
			{
				Name = ResManager.LoadKDString("获取动态表单配置", "002099030022880", SubSystemType.BOS),
				MethodName = "TestGetDynamicFormConfig",
			};
			try
			{
				JSONObject ret = (JSONObject)RequestService.CallDynamicFormService(metadataServiceName, formId, "GetDynamicFormConfig", jsPara);
				CheckError(ret);
				tempResult.Completed = true;
				tempResult.Message = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.BOS);
				TestResult.TestCaseResults.Add(tempResult);
				return ret;
			}
			catch (Exception ex)
			{
				tempResult.Completed = false;
				tempResult.Message = GetExceptionMessage(ex);
				TestResult.TestCaseResults.Add(tempResult);
				return null;
			}
		}
		/// <summary>
		/// Only a JSONArray of actions is inspected. The first entry whose "actionname" is
		/// "ShowErrMsg" is turned into an exception carrying its first param's errorTitle. Any
		/// other value returns without throwing, and callers rely on that exception rather than on
		/// the return value.
		/// </summary>
		bool CheckError(object value)
		{ //{"updateui":[],"actions":[{"actionname":"ShowErrMsg","params":[{"errorTitle":"bos034测试列表1内未找到列表","detail":"","timerRefresh":false}]}]
			if (value is JSONArray)
			{
				JSONArray ret = (JSONArray)value;
				JSONObject jsSHowErr = ret.FirstOrDefault(o => ((string)((JSONObject)o)["actionname"]).Equals("ShowErrMsg")) as JSONObject;
				if (jsSHowErr != null)
				{
					JSONObject ErrObj = (JSONObject)((JSONArray)jsSHowErr["params"])[0];
					throw new Exception((string)ErrObj["errorTitle"]);
				}
			}
			return false;
		}
		/// <summary>
		/// Unparseable input yields 0, because TryParse leaves its out value at 0. For example, ""
		/// and "abc" both become 0.
		/// </summary>
		static int TryParseToInt(string StrValue)
		{
			int value;
			Int32.TryParse(StrValue, out value);
			return value;
		}
		#endregion
		#region 执行SQL里的指定配置
		/// <summary>
		/// Reads the action rows for AutoTestEntryID ordered by FSeqID. With IsChildView it selects
		/// rows belonging to the entry's child unit test instead of its main one. Each row is
		/// executed against a view fetched lazily before the first action, and a failing row is
		/// recorded before the loop moves on.
		/// </summary>
		void RunAutoTestAction(bool IsChildView)
		{
			IDynamicFormView view = null;
			StringBuilder strActionSQL = new StringBuilder();
			strActionSQL.AppendLine("Select c.FOBJECTID,b.FENTRYID,FACTIONID,b.FSEQID,FACTIONTYPE,FACTIONSOURCE,FEntityName,FEntityKey,FFieldName,FFieldKey,FRowNum,FFieldCtlType,FFieldValueType,FFieldValue,FNoMatchMsg,FDelay");

			strActionSQL.AppendLine("From T_BAS_AUTOTESTENTRYACTION b ");
			strActionSQL.AppendLine("left join T_BAS_AUTOTESTENTRY a on a.FENTRYID=b.FENTRYID");
			strActionSQL.AppendLine("left join T_BAS_UNITTESTDETAIL c on b.FUnitTestID=c.FDETAILFUNCID");

			strActionSQL.AppendLine("where b.FEntryID=@FEntryID ");
			strActionSQL.AppendLine(string.Format("And b.FUnitTestID={0}", IsChildView ? "a.FChildUnitTestID" : "a.FUnitTestID"));
			strActionSQL.AppendLine("Order by b.FEntryID,b.FSeqID");

			List<SqlParam> sqlParams = new List<SqlParam>();
			sqlParams.Add(new SqlParam("@FEntryID", KDDbType.AnsiString, this.AutoTestEntryID));
			DataTable dt = new DataTable();
			using (IDataReader reader = DBServiceHelper.ExecuteReader(this.KDContext.Session.AppContext, strActionSQL.ToString(), sqlParams))
			{
				dt.Load(reader);
			}
			if (dt.Rows.Count > 0)
			{
				for (int i = 0; i < dt.Rows.Count; i++)
				{
					DataRow dr = dt.Rows[i];
					string NextStepActionType;
					// Each action is also told the type of the row after it, in upper case, with
					// an empty string for the last row.
					if (i < dt.Rows.Count - 1)
					{
						NextStepActionType = dt.Rows[i + 1]["FACTIONTYPE"].ToString().ToUpper();
					}
					else
					{
						NextStepActionType = "";
					}
					
					if (view == null)
					{
						if (IsChildView)
						{
							view = SwitchToChildView(dr["FOBJECTID"].ToString());
							if (view != null)
							{
								// On the first row of a child run, AtAction still holds the outer
								// action that triggered the switch, so this entry carries that
								// action's name.
								this.AddTestResult(AtAction.ActionName, true, ResManager.LoadKDString("成功切换到过滤界面", "002099030026380", SubSystemType.BOS));
							}
						}
						else
						{
							// If no view is obtained, ExecuteAction throws on the null view. That
							// throw is recorded as a failed step, and the next row retries getting
							// the view.
							view = GetView(_currentPageId);
						}
					}
					AtAction = GetActionObj(dr);
					try
					{
						ExecuteAction(view, AtAction, NextStepActionType);
					}
					catch (Exception ex)
					{
						this.AddTestResult(AtAction.ActionName, false, GetExceptionMessage(ex));
						continue;
					}
				}
			}
		}
		/// <summary>
		/// Builds the action from a row and also stores it in AtAction. Numeric columns go through
		/// TryParseToInt. Rows outside "FBillHead" have their row number lowered by one, so FRowNum
		/// "3" becomes 2 there but stays 3 for the head, and an empty value becomes -1.
		/// </summary>
		AutoTestActionItem GetActionObj(DataRow dr)
		{
			AtAction = new AutoTestActionItem();
			AtAction.FormID = dr["FOBJECTID"].ToString();
			AtAction.ActionSource = TryParseToInt(dr["FActionSource"].ToString());
			AtAction.ActionType = dr["FACTIONTYPE"].ToString().ToUpper();
			AtAction.EntityKey = dr["FEntityKey"].ToString();
			AtAction.FieldName = dr["FFieldName"].ToString();
			AtAction.FieldKey = dr["FFieldKey"].ToString();
			AtAction.RowNum = TryParseToInt(dr["FRowNum"].ToString());
			if (AtAction.EntityKey != "FBillHead")
			{
				AtAction.RowNum = AtAction.RowNum - 1;
			}
			AtAction.FieldCtlType = TryParseToInt(dr["FFieldCtlType"].ToString());
			AtAction.FieldValueType = TryParseToInt(dr["FFieldValueType"].ToString());
			AtAction.FieldValue = dr["FFieldValue"].ToString();
			AtAction.NoMatchMsg = dr["FNoMatchMsg"].ToString();
			AtAction.Delay = TryParseToInt(dr["FDelay"].ToString());
			return AtAction;
		}
		/// <summary>
		/// Works like GetView but loads missing pages through the report filter service.
		/// </summary>
		IDynamicFormView GetFilterView(string pageId)
		{
			IDynamicFormView view = ViewManager.GetView(Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager, pageId);
			if (view == null && TestLoadData(SysReportFilterServiceName, pageId))
			{
				view = ViewManager.GetView(Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager, pageId);
			}
			return view;
		}


		/// <summary>
		/// The view's context takes the user and computer name of the calling session before
		/// anything runs.
		/// </summary>
		void ExecuteAction(IDynamicFormView view, AutoTestActionItem ActionItem, string NextStepActionType)
		{
			view.Context.UserId = this.KDContext.Session.AppContext.UserId;
			view.Context.ComputerName = this.KDContext.Session.AppContext.ComputerName; //获取客户端计算机名称

			// A child-view switch runs the child action rows recursively and then closes the child
			// form. A success entry is recorded, after which later rows of this run continue on
			// the original view.
			if (AtAction.ActionType == "SWITCHCHILDVIEW")
			{
				RunAutoTestAction(true);
				if (_currentChildFormConfig != null)
					RequestService.CloseForm(_currentChildFormConfig.ServiceName, _currentChildFormConfig.PageId);
				this.AddTestResult(AutoTestActionTypeConst.GetActionName("SWITCHCHILDVIEW"), true, ResManager.LoadKDString("已切换回原业务对象", "002099030026381", SubSystemType.BOS));
				return;
			}

			// Every other action type is carried out by AutoTestAction, and its result is
			// appended.
			AutoTestAction tempActionObj = new AutoTestAction(this.KDContext.Session.AppContext, RequestService, view, ActionItem, NextStepActionType);
			tempActionObj.Execute();
			TestResult.TestCaseResults.Add(tempActionObj.GetResult());
		}

		/// <summary>
		/// Requests the child form's configuration with the current page as parent. It then
		/// replaces the returned page id with the one found in the session, and loads data only if
		/// no view exists yet. A null configuration gives null.
		/// </summary>
		IDynamicFormView SwitchToChildView(string formID)
		{
			DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
			showParameter.FormId = formID;
			showParameter.ParentPageId = this._currentPageId;
			JSONObject configResult = TestGetDynamicFormConfig(showParameter.CreateWebParams(), formID);
			if (configResult != null)
			{
				DFormConfig dformConfig = new DFormConfig(configResult, "2052");
				_currentChildFormConfig = dformConfig;
				dformConfig.PageId = GetChildViewPageID(formID); //找出过滤界面的正确PageID
				Kingdee.BOS.Web.Core.SessionManager sessionManager = Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager;
				IDynamicFormView view = ViewManager.GetView(sessionManager, dformConfig.PageId);
				if (view == null)
				{
					if (TestLoadData(dformConfig.ServiceName, dformConfig.PageId))
					{
						view = ViewManager.GetView(sessionManager, dformConfig.PageId);
						return view;
					}
				}
				return view;
			}
			return null;
		}
		/// <summary>
		/// 找出过滤界面的对应的PageID,以便进行基础资料查询操作
		/// </summary>
		/// <param name="formID"></param>
		/// <returns></returns>
		string GetChildViewPageID(string formID)
		{
			var sessionManager = Kingdee.BOS.Web.Core.CommonSession.GetCurrent(unittestUserToken).SessionManager;
			// Later session objects are checked first, so the most recently opened matching bill
			// or report filter wins. When nothing matches, the current page id is returned.
			var allObj = sessionManager.GetAllObjct();
			int count = allObj.Count();
			for (int i = count - 1; i >= 0; i--)  //倒序形式，就近取
			{
				if (allObj[i].Value is BillOpenParameter)
				{
					var billParameter = allObj[i].Value as BillOpenParameter;
					if (billParameter.FormId == formID && billParameter.ParentPageId == this._currentPageId)
					{
						return billParameter.PageId;
					}
				}
				if (allObj[i].Value is SysReportFilterOpenParameter)
				{
					var myFilterParameter = allObj[i].Value as SysReportFilterOpenParameter;
					if (myFilterParameter.FormId == formID && myFilterParameter.ParentPageId == this._currentPageId)
					{
						return myFilterParameter.PageId;
					}
				}
			}
			return this._currentPageId;
		}
		/// <summary>
		/// A completed result with no message gets the standard success text. Every entry is
		/// recorded under the method name "AutoTest".
		/// </summary>
		private void AddTestResult(string actionName, bool completed, string msg = "")
		{
			if (completed && msg == "")
			{
				msg = ResManager.LoadKDString("执行成功", "002099030015562", SubSystemType.BOS);
			}
			TestCaseResult result = new TestCaseResult()
			{
				Name = actionName,
				MethodName = "AutoTest",
				Completed = completed,
				Message = msg
			};
			TestResult.TestCaseResults.Add(result);
		}
		#endregion
	}
}
