// Stand-in for the host platform: the automated form test's plug-in API (test plug-ins, their context and
// results, the actions of a stored test), reading a query's rows, and the service exception.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.UnitTest
{
    public interface ITestService
    {
        IDynamicFormView SwitchToNewView(DynamicFormShowParameter para);

        IDynamicFormView GetView(string pageId);
    }

    public interface IRequestService
    {
        object CallDynamicFormService(string serviceName, string pageId, string methodName, params object[] pparams);

        IDynamicFormView OpenForm(JSONArray actions, string formId = "*");

        void CloseForm(string serviceName, string pageId);

        IDynamicFormView GetView(string pageId);
    }

    public class UnitTestContext
    {
        public UnitTestContext(Context ctx)
        {
            Context = ctx;
        }

        public Context Context { get; private set; }
    }

    public interface IUnitTestPlugIn
    {
        /// <summary>The messages the running test method adds to its result.</summary>
        List<string> UnitTestResult { get; }

        void OnCreatePlugIn(UnitTestContext context);

        void Initialize(IDynamicFormViewService view, ITestService testService, IRequestService requestService);

        bool IsAborted();

        void CustomTest(TestObjectResult result);
    }

    /// <summary>The base of a test plug-in: its [TestMethod]s run against the view it is given.</summary>
    public abstract class AbstractUnitTestPlugIn : IUnitTestPlugIn
    {
        protected AbstractUnitTestPlugIn()
        {
            UnitTestResult = new List<string>();
        }

        public List<string> UnitTestResult { get; private set; }

        protected UnitTestContext TestContext { get; private set; }

        protected IDynamicFormViewService View { get; private set; }

        protected ITestService TestService { get; private set; }

        protected IRequestService RequestService { get; private set; }

        public virtual void OnCreatePlugIn(UnitTestContext context)
        {
            TestContext = context;
        }

        public virtual void Initialize(IDynamicFormViewService view, ITestService testService, IRequestService requestService)
        {
            View = view;
            TestService = testService;
            RequestService = requestService;
        }

        public virtual bool IsAborted()
        {
            return false;
        }

        public virtual void CustomTest(TestObjectResult result)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TestMethodAttribute : Attribute
    {
        public int ExecuteSeq { get; set; }

        /// <summary>Milliseconds to wait before the next method.</summary>
        public int NextMethodWaitTime { get; set; }
    }

    /// <summary>The results of a form's test; it is complete when every case is.</summary>
    public class TestObjectResult
    {
        public TestObjectResult()
        {
            TestCaseResults = new List<TestCaseResult>();
            Datetime = DateTime.Now;
        }

        public string ObjectTypeId { get; set; }

        public string SubSystemId { get; set; }

        public List<TestCaseResult> TestCaseResults { get; private set; }

        public bool Completed
        {
            get { return TestCaseResults.All(r => r != null && r.Completed); }
        }

        public DateTime Datetime { get; private set; }
    }

    /// <summary>One case: it starts when made and ends when its outcome is set.</summary>
    public class TestCaseResult
    {
        private bool completed;

        public TestCaseResult()
        {
            StartDateTime = EndDateTime = DateTime.Now;
        }

        public string Name { get; set; }

        public string MethodName { get; set; }

        public string Message { get; set; }

        public bool Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                EndDateTime = DateTime.Now;
            }
        }

        public DateTime StartDateTime { get; private set; }

        public DateTime EndDateTime { get; private set; }

        /// <summary>Milliseconds.</summary>
        public double GetTimeConsume()
        {
            return (EndDateTime - StartDateTime).TotalMilliseconds;
        }
    }

    /// <summary>A stored action of an automated test.</summary>
    public class AutoTestActionItem
    {
        public string FormID { get; set; }

        public int ActionSource { get; set; }

        public string ActionType { get; set; }

        /// <summary>The action's display name and the field it works on.</summary>
        public string ActionName
        {
            get { return AutoTestActionTypeConst.GetActionName(ActionType) + " " + FieldKey; }
        }

        public string EntityKey { get; set; }

        public string FieldName { get; set; }

        public string FieldKey { get; set; }

        public int RowNum { get; set; }

        public int FieldCtlType { get; set; }

        public int FieldValueType { get; set; }

        public string FieldValue { get; set; }

        public string NoMatchMsg { get; set; }

        /// <summary>Seconds to wait after the action.</summary>
        public int Delay { get; set; }
    }

    public static class AutoTestActionTypeConst
    {
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>
        {
            { "SETVALUE", "Set value" }, { "CHECKVALUE", "Check value" }, { "CHECKENABLE", "Check enabled" }, { "CHECKVISIBLE", "Check visible" },
            { "CLICKMENU", "Click menu" }, { "CLICKBUTTON", "Click button" }, { "CLICKCONFIRMBUTTON", "Answer confirmation" },
            { "CLICKENTITYROW", "Click row" }, { "CLICKENTRYCELLBUTTON", "Click cell button" }, { "SWITCHCHILDVIEW", "Switch to child view" }
        };

        public static string GetActionName(string actionType)
        {
            string name;
            return names.TryGetValue(actionType ?? "", out name) ? name : actionType;
        }
    }
}

namespace Kingdee.BOS.Core
{
    public class ServiceException : Exception
    {
        public ServiceException(string message) : base(message)
        {
        }

        public string GetLastErrorMessage()
        {
            return Message;
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class DBReaderUtils
    {
        public static T GetValue<T>(IDataReader reader, string column)
        {
            object value = reader[column];
            return value is DBNull ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
