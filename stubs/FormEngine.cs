// Stand-in for the host platform: its web form engine. A controller (created by name from a user's session
// manager) opens a form's page: the page's open parameter and view live in the session manager. A view holds
// one record of the form, whose fields can be set (also through a field's flex dialog), read, enabled and shown; its entries' rows; its menu (bar
// items, which run the form's operations or open another form) and its buttons, which fire the form's
// plug-ins (the classes its Form names, told of an event through their method of the event's name, with
// (IDynamicFormView view, string key, int row)). The view answers with JSON actions for the client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.Web.DynamicForm;
using Kingdee.BOS.Web.List;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core
{
    public static class FormConst
    {
        public const string FORM_METADATASERVICE = "FormMetaDataService";
        public const string FORM_MOVEREPORTSERVICE = "MoveReportService";
        public const string FORM_SQLREPORTSERVICE = "SQLReportService";
        public const string FORM_SYSREPORTSERVICE = "SysReportService";
        public const string FORM_PIVOTREPORTSERVICE = "PivotReportService";
        public const string FORM_TREEREPORTSERVICE = "TreeReportService";
        public const string OPEN_PARAM = "OpenParameter";
        public const string Cancel = "Cancel";
        public const string CancelMessage = "CancelMessage";
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    [Serializable]
    public class DynamicFormOpenParameter
    {
        public string FormId { get; set; }

        public string PageId { get; set; }

        public string ParentPageId { get; set; }

        public bool SyncCallBackAction { get; set; }
    }

    /// <summary>How a client asks for a form to be shown: as the web parameters of its config.</summary>
    public class DynamicFormShowParameter
    {
        public string FormId { get; set; }

        public string ParentPageId { get; set; }

        public JSONObject CreateWebParams()
        {
            return new JSONObject { { "formid", FormId }, { "parentPageId", ParentPageId } };
        }
    }

    public class Control
    {
        public bool Enabled { get; set; }

        public bool Visible { get; set; }
    }

    public interface IDynamicFormModel
    {
        object GetValue(string key, int row);

        void SetValue(string key, object value, int row);

        void SetItemValueByNumber(string key, string number, int row);
    }

    public interface IDynamicFormView
    {
        BusinessInfo BillBusinessInfo { get; }

        Context Context { get; }

        DynamicFormOpenParameter OpenParameter { get; }

        IDynamicFormModel Model { get; }

        Control GetControl(string key);

        void Close();
    }

    public interface IDynamicFormViewService
    {
        /// <summary>The actions for the client since the last call.</summary>
        JSONArray GetActions();

        void MainBarItemClick(string key);

        void ButtonClick(string key, string parameters);

        void EntityRowClick(string entityKey, int row);

        void EntryButtonCellClick(string entityKey, string fieldKey, int row);

        void FlexTriggerClick(string key, string parameters, int row);

        void AfterConfirm(string key, int option);

        JSONArray GetEntryData(string entityKey, int start, int count, object filter);
    }
}

namespace Kingdee.BOS.Core.Bill
{
    [Serializable]
    public class BillOpenParameter : DynamicFormOpenParameter
    {
    }
}

namespace Kingdee.BOS.Core.ReportFilter
{
    [Serializable]
    public class SysReportFilterOpenParameter : DynamicFormOpenParameter
    {
    }
}

namespace Kingdee.BOS.Core.List
{
    public interface IListViewService
    {
    }
}

namespace Kingdee.BOS.Log
{
    public enum CollectPerfDataMode
    {
        Client,
        Server
    }

    /// <summary>Marks a controller method whose calls the user-experience counter counts.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ServiceCounterAttribute : Attribute
    {
        public bool IsCount { get; set; }

        public string Name { get; set; }

        /// <summary>The arguments whose values join the counted function's key.</summary>
        public int[] CountParaIndex { get; set; }

        public CollectPerfDataMode CollectPerfDataMode { get; set; }
    }

    /// <summary>One counted call: its key, page and duration.</summary>
    public class CounterInfo
    {
        private DateTime start;

        public CollectPerfDataMode collectPerDataMode;

        public string FunctionKey { get; set; }

        public string PageId { get; set; }

        public double Milliseconds { get; private set; }

        public void BeginCount()
        {
            start = DateTime.Now;
        }

        public void EndCount()
        {
            Milliseconds = (DateTime.Now - start).TotalMilliseconds;
        }
    }
}

namespace Kingdee.BOS.Web.Core
{
    /// <summary>A controller of the web form engine, which the session manager creates by name.</summary>
    public interface IWebFormService
    {
        void SetContext(SessionManager sessionManager, Context ctx);

        string InitObject(string pageId, string methodName);

        string InitObject(string pageId, string layoutId, string methodName);
    }

    public static class ViewManager
    {
        public static IDynamicFormView GetView(SessionManager sessionManager, string pageId)
        {
            return sessionManager.Get<IDynamicFormView>(pageId, "View");
        }
    }

    public static class ActionsUtil
    {
        public static JSONObject CreateAction(string actionName, JSONArray parameters)
        {
            return new JSONObject { { "actionname", actionName }, { "params", parameters } };
        }

        public static JSONObject CreateLogoutAction(JSONObject innerAction)
        {
            return CreateAction("logout", innerAction == null ? new JSONArray() : new JSONArray { innerAction });
        }

        /// <summary>An action that shows a message: its title is the message, its errorInfo the method it came from.</summary>
        public static JSONObject CreateShowMessageAction(string actionName, string message, string methodName, string title, string detail, bool timerRefresh)
        {
            return CreateAction(actionName, new JSONArray { new JSONObject { { "errorTitle", message }, { "errorInfo", methodName + detail }, { "timerRefresh", timerRefresh } } });
        }
    }

    public static class ExceptionHandler
    {
        public static JSONObject HandlerErr(KDException ex)
        {
            return ActionsUtil.CreateShowMessageAction("ShowErrMsg", ex.Message, "", "", ex.Code, false);
        }
    }

    /// <summary>A form controller: its page's form comes from the page's open parameter (a form id when the page has none).</summary>
    public abstract class FormController : IWebFormService
    {
        protected SessionManager Session { get; private set; }

        protected Context Context { get; private set; }

        protected string PageId { get; private set; }

        protected FormMetadata Metadata { get; private set; }

        public void SetContext(SessionManager sessionManager, Context ctx)
        {
            Session = sessionManager;
            Context = ctx;
        }

        public string InitObject(string pageId, string methodName)
        {
            return InitObject(pageId, "", methodName);
        }

        /// <summary>The page's form id, or empty when the page is gone and the id names no form either.</summary>
        public string InitObject(string pageId, string layoutId, string methodName)
        {
            PageId = pageId;
            var open = Session == null ? null : Session.Get<DynamicFormOpenParameter>(pageId, FormConst.OPEN_PARAM);
            Metadata = MetaDataServiceHelper.Load(Context, open == null ? pageId : open.FormId, layoutId, true) as FormMetadata;
            return Metadata == null ? "" : Metadata.Id;
        }

        protected IDynamicFormViewService View
        {
            get { return (IDynamicFormViewService)ViewManager.GetView(Session, PageId); }
        }
    }
}

namespace Kingdee.BOS.Web.DynamicForm
{
    /// <summary>The controller of a form's page: it opens the page's view and passes the client's events to it.</summary>
    public class DynamicWebFormController : FormController
    {
        public JSONArray LoadData()
        {
            var open = Session.Get<DynamicFormOpenParameter>(PageId, FormConst.OPEN_PARAM)
                ?? new BillOpenParameter { FormId = Metadata.Id, PageId = PageId };
            Session.Put(PageId, "View", CreateView(Metadata, open));
            return new JSONArray();
        }

        protected virtual DynamicFormView CreateView(FormMetadata metadata, DynamicFormOpenParameter open)
        {
            return new DynamicFormView(Context, metadata, open, Session);
        }

        [ServiceCounter(IsCount = true, Name = "MainBarItemClick", CountParaIndex = new[] { 0 })]
        public JSONArray MainBarItemClick(string key)
        {
            View.MainBarItemClick(key);
            return View.GetActions();
        }

        public JSONArray ButtonClick(string key)
        {
            View.ButtonClick(key, "");
            return View.GetActions();
        }

        /// <summary>Closes the page: its view and its open parameter go.</summary>
        public JSONArray CloseForm(bool closeChildren, JSONObject parameters)
        {
            Session.ClearPageSession(PageId);
            return new JSONArray();
        }
    }

    /// <summary>The form metadata the client renders a form (or its list) from, as JSON, and the configs of its pages.</summary>
    public class DynamicFormMetaDataService : FormController
    {
        public JSONObject GetFormMetaData(string layoutId, string parameters)
        {
            JSONObject form = Head();
            form["Entities"] = Array(Metadata.BusinessInfo.Entities.Select(e => (object)new JSONObject { { "Key", e.Key }, { "Fields", Fields(e.Fields) } }));
            return form;
        }

        public JSONObject GetListMetadata()
        {
            JSONObject list = Head();
            list["Columns"] = Fields(Metadata.BusinessInfo.Head.Fields);
            return list;
        }

        protected JSONObject Head()
        {
            return new JSONObject { { "FormId", Metadata.Id }, { "Name", Metadata.Name }, { "ModelTypeId", Metadata.ModelTypeId } };
        }

        protected static JSONArray Fields(IEnumerable<Field> fields)
        {
            return Array(fields.Select(f => (object)new JSONObject { { "Key", f.Key }, { "Name", f.Name }, { "FieldType", f.FieldType } }));
        }

        private static JSONArray Array(IEnumerable<object> items)
        {
            var array = new JSONArray();
            array.AddRange(items);
            return array;
        }

        /// <summary>
        /// Opens a page of the form (its open parameter under a new page id, beside the parent page given) and
        /// answers how the client loads it; Cancel when the form has no head entity to show.
        /// </summary>
        [ServiceCounter(IsCount = true, Name = "GetDynamicFormConfig")]
        public JSONObject GetDynamicFormConfig(JSONObject parameters)
        {
            if (!Metadata.BusinessInfo.Entities.Any())
            {
                return new JSONObject { { FormConst.Cancel, true }, { FormConst.CancelMessage, string.Format("{0} has nothing to show.", Metadata.Id) } };
            }
            string pageId = Guid.NewGuid().ToString("N");
            Session.Put(pageId, FormConst.OPEN_PARAM, new BillOpenParameter { FormId = Metadata.Id, PageId = pageId, ParentPageId = parameters.GetValue("parentPageId", "") });
            return new JSONObject
            {
                { "pageId", pageId }, { "serviceName", "service100" }, { FormConst.Cancel, false },
                { "loadUrl", "form.ashx?servicename=" + FormConst.FORM_METADATASERVICE + "&methodname=GetFormMetaData&pageid=" + pageId + "&paramdata=%5B%22%22%2C%22%22%5D" }
            };
        }
    }

    /// <summary>A page's view: one record of the form, its controls, and the actions for the client.</summary>
    public class DynamicFormView : IDynamicFormView, IDynamicFormViewService, IDynamicFormModel
    {
        private readonly FormMetadata metadata;
        private readonly SessionManager session;
        private readonly JSONArray actions = new JSONArray();
        private readonly List<object> plugIns;
        private readonly DynamicObject record;
        // the flex dialog open on a field (its key and row), with the values set on it by flex number
        private string flexField;
        private int flexRow;
        private readonly Dictionary<string, object> flexValues = new Dictionary<string, object>();

        public DynamicFormView(Context ctx, FormMetadata metadata, DynamicFormOpenParameter openParameter, SessionManager session)
        {
            this.metadata = metadata;
            this.session = session;
            Context = ctx;
            OpenParameter = openParameter;
            record = new DynamicObject(metadata.BusinessInfo.GetDynamicObjectType());
            foreach (Field field in metadata.BusinessInfo.Head.Fields)
            {
                record[field.Key] = field.DefaultValue;
            }
            plugIns = (metadata.BusinessInfo.Form == null ? "" : metadata.BusinessInfo.Form.PlugIns ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => Activator.CreateInstance(Type.GetType(t.Trim(), true))).ToList();
        }

        public BusinessInfo BillBusinessInfo
        {
            get { return metadata.BusinessInfo; }
        }

        public Context Context { get; private set; }

        public DynamicFormOpenParameter OpenParameter { get; private set; }

        public virtual IDynamicFormModel Model
        {
            get { return this; }
        }

        protected DynamicObject Record
        {
            get { return record; }
        }

        public Control GetControl(string key)
        {
            FormControl declared = metadata.BusinessInfo.Controls.FirstOrDefault(c => c.Key == key);
            if (declared != null) return new Control { Enabled = declared.Enabled, Visible = declared.Visible };
            return FindField(key) != null || metadata.BusinessInfo.BarItems.Any(b => b.Key == key) ? new Control { Enabled = true, Visible = true } : null;
        }

        public void Close()
        {
            session.ClearPageSession(OpenParameter.PageId);
        }

        public JSONArray GetActions()
        {
            var pending = new JSONArray();
            pending.AddRange(actions);
            actions.Clear();
            return pending;
        }

        protected void Error(string message)
        {
            actions.Add(ActionsUtil.CreateShowMessageAction("ShowErrMsg", message, "", "", "", false));
        }

        private Entity FindField(string key)
        {
            return metadata.BusinessInfo.Entities.FirstOrDefault(e => e.Fields.Any(f => f.Key == key));
        }

        /// <summary>The record of a field's entity: the head, or the entry row (added when it is the next one).</summary>
        private DynamicObject Row(Entity entity, int row)
        {
            if (entity.ParentKey == null) return record;
            var rows = (DynamicObjectCollection)record[entity.EntryProperty ?? entity.Key];
            if (row == rows.Count) rows.Add(new DynamicObject(metadata.BusinessInfo.GetEntity(entity.Key).DynamicObjectType));
            return rows[row];
        }

        public object GetValue(string key, int row)
        {
            Entity entity = FindField(key);
            if (entity == null) throw new KDException("####", string.Format("{0} is no field of {1}.", key, metadata.Id));
            DynamicObject target = Row(entity, row);
            return target.Values.ContainsKey(key) ? target[key] : null;
        }

        public void SetValue(string key, object value, int row)
        {
            if (flexField != null && key.StartsWith("$$" + flexField + "__", StringComparison.Ordinal))
            {
                flexValues[key.Substring(flexField.Length + 4)] = value;
                return;
            }
            Entity entity = FindField(key);
            Control control = GetControl(key);
            if (entity == null || !control.Enabled)
            {
                Error(string.Format(entity == null ? "{0} is no field of {1}." : "{0} of {1} is locked.", key, metadata.Id));
                return;
            }
            Row(entity, row)[key] = value;
            Fire("DataChanged", key, row);
        }

        /// <summary>A base-data field takes the id of the record of its object whose Number is given; another field takes the number.</summary>
        public void SetItemValueByNumber(string key, string number, int row)
        {
            Entity entity = FindField(key);
            Field field = entity == null ? null : entity.Fields.First(f => f.Key == key);
            if (field == null || string.IsNullOrEmpty(field.LookupObject))
            {
                SetValue(key, number, row);
                return;
            }
            DynamicObject item = BusinessDataServiceHelper.Load(Context, field.LookupObject, null, OQLFilter.CreateHeadEntityFilter("Number = '" + number.Replace("'", "''") + "'")).FirstOrDefault();
            if (item == null) Error(string.Format("{0} has no {1} numbered {2}.", field.LookupObject, key, number));
            else SetValue(key, item["Id"], row);
        }

        /// <summary>Runs the bar item's operation: Save saves the record, Delete asks first, another runs on the saved bill; or opens its form.</summary>
        public void MainBarItemClick(string key)
        {
            BarItem item = metadata.BusinessInfo.BarItems.FirstOrDefault(b => b.Key == key);
            if (item == null)
            {
                Error(string.Format("{0} has no menu item {1}.", metadata.Id, key));
                return;
            }
            if (!string.IsNullOrEmpty(item.OpenFormId))
            {
                string pageId = Guid.NewGuid().ToString("N");
                session.Put(pageId, FormConst.OPEN_PARAM, new BillOpenParameter { FormId = item.OpenFormId, PageId = pageId, ParentPageId = OpenParameter.PageId });
                actions.Add(ActionsUtil.CreateAction("showDynamicForm", new JSONArray { new JSONObject { { "pageId", pageId }, { "formid", item.OpenFormId }, { "parentPageId", OpenParameter.PageId } } }));
            }
            else if (item.Operation == "Save") HostData.Save(Context, record);
            else if (item.Operation == "Delete") actions.Add(ActionsUtil.CreateAction("showConfirm", new JSONArray { new JSONObject { { "id", "Delete" }, { "msg", "Delete the bill?" } } }));
            else if (!string.IsNullOrEmpty(item.Operation)) Operate(item.Operation);
            Fire("BarItemClick", key, 0);
        }

        private void Operate(string operation)
        {
            var ids = new[] { record["Id"] };
            IOperationResult result = operation == "Submit" ? BusinessDataServiceHelper.Submit(Context, metadata.BusinessInfo, ids, operation)
                : operation == "Audit" ? BusinessDataServiceHelper.Audit(Context, metadata.BusinessInfo, ids)
                : BusinessDataServiceHelper.DoNothing(Context, metadata.BusinessInfo, ids, operation, null);
            foreach (OperateResult failed in result.OperateResult.Where(r => !r.SuccessStatus)) Error(failed.Message);
        }

        /// <summary>The answer to a confirmation: yes (1) to Delete deletes the bill.</summary>
        public void AfterConfirm(string key, int option)
        {
            if (key == "Delete" && option == 1) BusinessDataServiceHelper.Delete(Context, new[] { record["Id"] }, record.DynamicObjectType);
            Fire("AfterConfirm", key, option);
        }

        /// <summary>Fires the button's event; OK on the flex dialog gives its field the dialog's values ("number:value,...").</summary>
        public void ButtonClick(string key, string parameters)
        {
            if (flexField != null && key == "$$" + flexField + "__BD_ACCTITEMEDITMETA____BTNOK")
            {
                string field = flexField;
                flexField = null;
                SetValue(field, string.Join(",", flexValues.Select(p => p.Key + ":" + p.Value)), flexRow);
            }
            else if (metadata.BusinessInfo.Controls.All(c => c.Key != key)) Error(string.Format("{0} has no button {1}.", metadata.Id, key));
            else Fire("ButtonClick", key, 0);
        }

        public void EntityRowClick(string entityKey, int row)
        {
            if (metadata.BusinessInfo.GetEntity(entityKey) == null) Error(string.Format("{0} has no entity {1}.", metadata.Id, entityKey));
            else Fire("EntityRowClick", entityKey, row);
        }

        public void EntryButtonCellClick(string entityKey, string fieldKey, int row)
        {
            Fire("EntryButtonCellClick", fieldKey, row);
        }

        /// <summary>Opens the flex dialog of the field, whose sub-fields are "$$field__number".</summary>
        public void FlexTriggerClick(string key, string parameters, int row)
        {
            if (FindField(key) == null)
            {
                Error(string.Format("{0} is no field of {1}.", key, metadata.Id));
                return;
            }
            flexField = key;
            flexRow = row;
            flexValues.Clear();
            Fire("FlexTriggerClick", key, row);
        }

        /// <summary>A page of an entity's rows: the entry's, or the saved records of the form for its head.</summary>
        public virtual JSONArray GetEntryData(string entityKey, int start, int count, object filter)
        {
            Entity entity = metadata.BusinessInfo.GetEntity(entityKey) ?? metadata.BusinessInfo.Head;
            IEnumerable<DynamicObject> rows = entity.ParentKey == null ? BusinessDataServiceHelper.Load(Context, metadata.BusinessInfo, null, null)
                : (IEnumerable<DynamicObject>)record[entity.EntryProperty ?? entity.Key];
            var page = new JSONArray();
            page.AddRange(rows.Skip(start).Take(count).Select(r => (object)JSONObject.Parse(JsonConvert.SerializeObject(r.Values))));
            return page;
        }

        /// <summary>Tells each plug-in of the event; a plug-in's exception becomes an error message for the client.</summary>
        private void Fire(string eventName, string key, int row)
        {
            foreach (object plugIn in plugIns)
            {
                MethodInfo method = plugIn.GetType().GetMethod(eventName, new[] { typeof(IDynamicFormView), typeof(string), typeof(int) });
                try
                {
                    if (method != null) method.Invoke(plugIn, new object[] { this, key, row });
                }
                catch (TargetInvocationException ex)
                {
                    Error(ex.InnerException.Message);
                }
            }
        }
    }

}

namespace Kingdee.BOS.Web.List
{
    /// <summary>A list's view: its rows are the form's saved records.</summary>
    public class ListView : DynamicFormView, IListViewService
    {
        public ListView(Context ctx, FormMetadata metadata, DynamicFormOpenParameter openParameter, SessionManager session)
            : base(ctx, metadata, openParameter, session)
        {
        }

        public new ListView Model
        {
            get { return this; }
        }

        public object FilterParameter { get; set; }
    }

    public class ListController : DynamicWebFormController
    {
        protected override DynamicFormView CreateView(FormMetadata metadata, DynamicFormOpenParameter open)
        {
            return new ListView(Context, metadata, open, Session);
        }
    }
}

namespace Kingdee.BOS.Web.ListFilter
{
    public class ListFilterController : DynamicWebFormController
    {
    }
}

namespace Kingdee.BOS.Web.Filter
{
    public class CommonFilterMetaDataService : DynamicWebFormController
    {
    }
}

namespace Kingdee.BOS.Web.Printing
{
    public class NotePrintService : DynamicWebFormController
    {
    }
}

namespace Kingdee.BOS.Web.SystemParameter
{
    public class ParameterService : DynamicWebFormController
    {
    }
}

namespace Kingdee.BOS.Web.Integration
{
    public class OutlookAddInDataService : DynamicWebFormController
    {
    }
}

namespace Kingdee.BOS.Web.ReportFilter
{
    public class SQLReportFilterController : DynamicWebFormController
    {
    }

    public class SysReportFilterController : DynamicWebFormController
    {
    }
}

namespace Kingdee.BOS.Mobile.Web
{
    public class MobileController : DynamicWebFormController
    {
    }

    public class MobileListController : Kingdee.BOS.Web.List.ListController
    {
    }
}
