/*
 * Exposes business data operations as a service facade. Each public method takes the caller's
 * arguments, gets the application context from the current session (KDContext.Session.AppContext)
 * and forwards to a static service helper. The helpers cover loading, saving, deleting, bill
 * status changes, numbering, multilingual text, permissions and logging. Methods that receive only
 * a form identifier first fetch that form's metadata and use its BusinessInfo, so the form must
 * have metadata for the call to go ahead. No state is kept between calls, and each request runs
 * against the session the service context carries.
 */
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Lang.ServiceHelper;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.BusinessData
{
    /// <summary>
    /// BusineddDataServices子系统的服务接口实现
    /// </summary>
    public class BusinessDataService:KDBaseService
    {
        /// <summary>
        /// Takes the service context whose session supplies the application context used by every
        /// method below.
        /// </summary>
        public BusinessDataService(KDServiceContext context) : base(context)
        {
        }

        /// <summary>
        /// 加载单笔数据。
        /// </summary>
        /// <param name="pk">主键。</param>
        /// <param name="type">数据包类型。</param>
        /// <returns></returns>
        public DynamicObject Load(string pk, DynamicObjectType type)
        {
            // Loads one record by primary key with the given data package type; the key travels as
            // a string.
            return BusinessDataServiceHelper.LoadSingle(this.KDContext.Session.AppContext, pk, type);
        }

        /// <summary>
        /// 加载数据。
        /// </summary>
        /// <param name="type">数据包类型。</param>
        /// <returns></returns>
        public DynamicObject[] LoadByDyType(DynamicObjectType type, QueryBuilderParemeter queryBuilderParemeter)
        {
            // Unlike BatchLoad, the records are chosen by the query builder parameter rather than
            // by a list of keys.
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, type, queryBuilderParemeter);
        }

        /// <summary>
        /// 加载数据。
        /// </summary>
        /// <param name="pkArray">主键。</param>
        /// <param name="type">数据包类型。</param>
        /// <returns></returns>
        public DynamicObject[] BatchLoad(object[] pkArray, DynamicObjectType type)
        {
            // Loads the records whose primary keys are in pkArray, all read with the same data
            // package type.
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, pkArray, type);
        }

        /// <summary>
        /// 取表单数据
        /// </summary>
        /// <param name="formid"></param>
        /// <param name="selector"></param>
        /// <param name="ofilter"></param>
        /// <returns></returns>
        public DynamicObject[] Select(string formid, List<SelectorItemInfo> selector, OQLFilter ofilter)
        {
            // Resolves the form from its identifier and returns only the selected fields of the
            // records that match the OQL filter.
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, formid, selector, ofilter);
        }

        /// <summary>
        /// 取表单数据
        /// </summary>
        /// <param name="businessInfo"></param>
        /// <param name="selector"></param>
        /// <param name="ofilter"></param>
        /// <returns></returns>
        public DynamicObject[] SelectByBusinessInfo(BusinessInfo businessInfo, List<SelectorItemInfo> selector, OQLFilter ofilter)
        {
            // Same as Select, but uses the supplied BusinessInfo directly, so no form lookup by
            // identifier takes place.
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, businessInfo, selector, ofilter);
        }

        /// <summary>
        /// 保存数据。
        /// </summary>
        /// <param name="businessInfo">实体信息。</param>
        /// <param name="dataObjects">保存的数据。</param>
        /// <returns></returns>
        public DynamicObject[] BatchSave(BusinessInfo businessInfo, DynamicObject[] dataObjects)
        {
            // Saves all given objects under one BusinessInfo and returns the objects the helper
            // gives back.
            return BusinessDataServiceHelper.Save(this.KDContext.Session.AppContext, businessInfo, dataObjects);
        }

        /// <summary>
        /// 保存数据。
        /// </summary>
        /// <param name="dataObject">保存的数据。</param>
        /// <returns></returns>
        public DynamicObject Save(DynamicObject dataObject)
        {
            // Saves a single object without a BusinessInfo argument; the helper works from the
            // object alone.
            return BusinessDataServiceHelper.Save(this.KDContext.Session.AppContext, dataObject);
        }

        /// <summary>
        /// Unlike Save, this takes the BusinessInfo explicitly and returns an operation result
        /// instead of the saved object.
        /// </summary>
        public IOperationResult SaveData(BusinessInfo businessInfo, DynamicObject dataObject)
        {
            return BusinessDataServiceHelper.Save(this.KDContext.Session.AppContext, businessInfo, dataObject);
        }

        /// <summary>
        /// 删除数据。
        /// </summary>
        /// <param name="formId">表单标识。</param>
        /// <param name="objID">数据包内码。</param>
        public void Delete(string formId, object[] objID)
        {
            // Delete needs a DynamicObjectType, so the form's metadata is read first and the type
            // is derived from its BusinessInfo. DeleteByDataType skips this lookup when the caller
            // already holds the type.
            FormMetadata metaData = MetaDataServiceHelper.GetFormMetaData(this.KDContext.Session.AppContext, formId);
            BusinessInfo businessInfo = metaData.BusinessInfo;
            BusinessDataServiceHelper.Delete(this.KDContext.Session.AppContext, objID, businessInfo.GetDynamicObjectType());
        }
        /// <summary>
        /// 删除数据。
        /// </summary>
        /// <param name="dynamicObjectType">数据包类型。</param>
        /// <param name="objIds">数据包内码。</param>
        public void DeleteByDataType(DynamicObjectType dynamicObjectType, object[] objIds)
        {
            BusinessDataServiceHelper.Delete(
                this.KDContext.Session.AppContext,
                objIds,
                dynamicObjectType);
        }
        /// <summary>
        /// 获取数据库序号。
        /// </summary>
        /// <param name="key">@"Sitting"系统序列号,@"Date"日期序列,@"Bill_FormID"单据类型序列。</param>
        /// <param name="count"> 数量。</param>
        /// <returns></returns>
        public int[] GetSequenceInt32(string key, int count)
        {
            // Returns count sequence numbers for the given key in one call; for example, count 3
            // yields an array of three ints.
            return DBServiceHelper.GetSequenceInt32(this.KDContext.Session.AppContext, key, count);
        }

        /// <summary>
        /// Loads the bill coding rule records of form formid whose FBillFormID equals billformID,
        /// returning only the selected fields.
        /// </summary>
        public DynamicObject[] LoadBillCodeRuleList(string formid, List<SelectorItemInfo> selector, string billformID)
        {
            // The value is placed inside single quotes in the filter text, so each quote is
            // doubled and null becomes empty. For example, billformID A'B gives
            // FBillFormID='A''B'.
            OQLFilter ofilter = OQLFilter.CreateHeadEntityFilter(" FBillFormID='" + (billformID ?? string.Empty).Replace("'", "''") + "'");
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, formid, selector, ofilter);
        }

        /// <summary>
        /// 得到需插入词条的唯一标识Id
        /// 
        /// </summary>
        /// <param name="resText">待插入的多语言字符串<see cref="System.String"/></param>
        /// <returns>返回得到的标识key,如果待插入的僧语言字符串为空则返回空<see cref="System.String"/></returns>
        public string GetResTextTranID(string resText)
        {
            // Asks the multilingual helper for the key of the resource text to be inserted.
            return MulLangGetDataServiceHelper.GetResTextTranID(this.KDContext.Session.AppContext, resText);
        }

        /// <summary>
        /// 判断是否插入成功
        /// </summary>
        /// <param name="textMulEntity">多语言只读实体</param>
        /// <returns>如果插入成功返回true 否则返回false</returns>
        public bool IsSuccInserted(Core.Deploy.TextMulEntity textMulEntity)
        {
            // Reports, through the multilingual helper, whether the given entity was inserted.
            return MulLangGetDataServiceHelper.IsSuccInserted(this.KDContext.Session.AppContext, textMulEntity);
        }

        /// <summary>
        /// 更新单据状态
        /// </summary>
        /// <param name="formId">表单标识</param>
        /// <param name="operNumber">操作编码</param>
        /// <param name="objIDs">要操作的单据Id数组</param>
        /// <returns>操作结果</returns>
        public IOperationResult SetBillStatus(string formId, string operNumber, object[] objIDs)
        {
            // The form metadata supplies the BusinessInfo that the status helper needs.
            FormMetadata metaData = MetaDataServiceHelper.GetFormMetaData(this.KDContext.Session.AppContext, formId);
            BusinessInfo businessInfo = metaData.BusinessInfo;
            // Each id is paired with an empty string as its value, and the list of pairs goes to
            // the helper together with operNumber.
            List<KeyValuePair<object, object>> pkBillStatus = new List<KeyValuePair<object, object>>();
            foreach (var objID in objIDs)
            {
                pkBillStatus.Add(new KeyValuePair<object, object>(objID, ""));
            }

            return BusinessDataServiceHelper.SetBillStatus(this.KDContext.Session.AppContext, businessInfo, pkBillStatus, null, operNumber);
        }

        /// <summary>
        /// 提交
        /// </summary>
        /// <param name="formId">表单标识</param>
        /// <param name="operNumber">操作编码</param>
        /// <param name="objIDs">要操作的单据Id</param>
        /// <returns>操作结果</returns>
        public IOperationResult Submit(string formId, string operNumber, object[] objIDs)
        {
            FormMetadata metaData = MetaDataServiceHelper.GetFormMetaData(this.KDContext.Session.AppContext, formId);
            BusinessInfo businessInfo = metaData.BusinessInfo;

            // Submits the given bills under the form's BusinessInfo and passes operNumber through
            // to the helper.
            return BusinessDataServiceHelper.Submit(this.KDContext.Session.AppContext, businessInfo, objIDs, operNumber);
        }

        /// <summary>
        /// 审核
        /// </summary>
        /// <param name="formId">表单标识</param>
        /// <param name="operNumber">操作编码</param>
        /// <param name="objIDs">要操作的单据Id</param>
        /// <returns>操作结果</returns>
        public IOperationResult Audit(string formId, string operNumber, object[] objIDs)
        {
            FormMetadata metaData = MetaDataServiceHelper.GetFormMetaData(this.KDContext.Session.AppContext, formId);
            BusinessInfo businessInfo = metaData.BusinessInfo;

            // Audits the given bills under the BusinessInfo read from the form's metadata.
            return BusinessDataServiceHelper.Audit(this.KDContext.Session.AppContext, businessInfo, objIDs);
        }

        /// <summary>
        /// 权限相关
        /// </summary>
        /// <param name="bizObject"></param>
        /// <param name="strPerItemId"></param>
        /// <returns></returns>
        public Core.Permission.PermissionAuthResult FuncPermissionAuth(Core.Permission.BusinessObject bizObject, string strPerItemId)
        {
            // Checks the permission item strPerItemId for the business object in the current
            // session's context.
            return PermissionServiceHelper.FuncPermissionAuth(this.KDContext.Session.AppContext, bizObject, strPerItemId);
        }

        public Tuple<bool, string> BizObjectSupportPermissionControl(string formId)
        {
            // Returns the flag and message the helper produces on whether the form supports
            // permission control.
            return PermissionServiceHelper.BizObjectSupportPermissionControl(this.KDContext.Session.AppContext, formId);
        }

        public List<long> GetPermissionOrg(Kingdee.BOS.Core.Permission.BusinessObject bizObj, string strPerItemId)
        {
            // Returns the organization ids the helper yields for this business object and
            // permission item.
            return PermissionServiceHelper.GetPermissionOrg(this.KDContext.Session.AppContext, bizObj, strPerItemId);
        }

        #region LogService
        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="logObject"></param>
        public void WriteLog(LogObject logObject)
        {
            // Writes the log object through the log helper in the session's context.
            LogServiceHelper.WriteLog(this.KDContext.Session.AppContext, logObject);
        }
        #endregion

        #region TimeServiceHelper
        /// <summary>
        /// 取系统时间
        /// </summary>
        /// <returns>系统时间</returns>
        public string GetServerDateTime(Kingdee.BOS.Context ctx)
        {
            // Uses the ctx argument rather than the session context, and formats the time as
            // yyyy-MM-dd HH:mm:ss. The clock is 24-hour with zero-padded fields, so five past two
            // in the afternoon renders as 14:05:00.
            return TimeServiceHelper.GetSystemDateTime(ctx).ToString("yyyy-MM-dd HH:mm:ss");
        }

        #endregion

        public List<BillNoInfo> GetBillNo(string formid, DynamicObject[] dataEntities, Dictionary<string, object> options = null)
        {
            // Gets bill numbers for the entities of form formid; options is passed through as
            // given, null included.
            return BusinessDataServiceHelper.GetBillNo(this.KDContext.Session.AppContext, formid, dataEntities, options);
        }


        public IOperationResult DoNothing(
       BusinessInfo info,
       object[] objID,
       string operationNumber,
       OperateOption option = null)
        {
            // Forwards the BusinessInfo, ids, operation number and optional option to the helper's
            // DoNothing operation.
            return BusinessDataServiceHelper.DoNothing(
                KDContext.Session.AppContext, info, objID, operationNumber, option);
        }


    }
}
