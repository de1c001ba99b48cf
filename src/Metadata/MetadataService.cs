using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.SystemElement;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ElementMetadata;
using Kingdee.BOS.Core.Designer;
using Kingdee.BOS.Core.Deploy;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Web.Core;
using Kingdee.BOS.Orm.Bas;
namespace Kingdee.BOS.ServiceFacade.ServicesStub.Metadata
{
    using AuthParamDetail = Dictionary<string, List<KeyValuePair<string, int[]>>>;
    using Kingdee.BOS.Core.Metadata.DataEntity.DynamicPatch;
    using Kingdee.BOS.Core.Metadata.ElementTree;
    using Kingdee.BOS.Core.SqlBuilder;
    using Kingdee.BOS.Core.Metadata.DataEntity;
    using Kingdee.BOS.Web.Metadata;
    using Kingdee.BOS.Core.Localization;
    using Kingdee.BOS.Web.DynamicForm;
    using Kingdee.BOS.Core.DynamicMobileForm;
    using Kingdee.BOS.Mobile.Web;
    using Kingdee.BOS.Orm.DataEntity.Structure;
    using Kingdee.BOS.Core.Metadata.BarElement;
    using Kingdee.BOS.Core.Permission;

    public class MetadataService : KDBaseService
    {
        public MetadataService(KDServiceContext context) : base(context) { }

        /// <summary>Held from the setting of the shared AbstractElement._bUpdateIdToKey to the end of the save that reads it.</summary>
        private static readonly object updateIdToKeyLock = new object();
        
        /// <summary>
        /// 获取当前服务器上缓存的元数据版本号
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public string GetFormMetaDataVerion(string formId) 
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaDataVison(this.KDContext.Session.AppContext, formId);           
        }



        /// <summary>
        /// 获取领域模型列表
        /// </summary>
        /// <param name="modelIds"></param>
        /// <returns></returns>
        public List<object> GetSimpleDomainModelList(List<int> modelIds)
        {
            //为了规避.net3.5 requires an unmanaged data marshaling connector to transfer this type across the WCF interface. Types that do not directly correspond to an XML Schema (xsd) type or the types that require an unmanaged data marshaling must be marked with the XmlSerializerFormatAttribute.这个问题，
            //构造一个值类型Dictionary的解决方案
            List<object> result = new List<object>();
            var modelList = Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetDomainModelList(this.KDContext.Session.AppContext, modelIds);
            foreach (DomainModel domainModel in modelList)
            {
                dynamic model = new System.Dynamic.ExpandoObject();
                model.Id = domainModel.Id;
                model.ImgKey = domainModel.ImgKey;
                model.Name = domainModel.Name;
                model.DesignerClass = domainModel.DesignerClass;
                result.Add(model);
            }
            return result;
        }

        /// <summary>
        /// 获取UI元数据
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public Kingdee.BOS.JSON.JSONObject GetUIMetadata(string formId)
        {
            // Both the session manager and the metadata service need the application context, so
            // the method stops before building the service.
            if (this.KDContext.Session.AppContext == null)
            {
                throw new Exception("{ctx == null}");
            }

            var svc = new DynamicFormMetaDataService();
            // SetContext must run before InitObject and GetFormMetaData, because both depend on
            // the session and context set here.
            svc.SetContext(CommonSession.GetCurrent(this.KDContext.Session.AppContext.UserToken).SessionManager, this.KDContext.Session.AppContext);
            // The second argument names the operation the service is being prepared for. It must
            // match the call that follows.
            svc.InitObject(formId, "GetFormMetaData");
            return svc.GetFormMetaData("", "");
        }

        /// <summary>
        /// 获取移动端移动表单元元数据
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public Kingdee.BOS.JSON.JSONObject GetMobUIMetadata4Preview(string formId)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                throw new Exception("{ctx == null}");
            }

            // Same order as GetUIMetadata. The context check comes first, then context setup, then
            // InitObject, and only then the preview call.
            var svc = new MobileDynamicFormMetaDataService();
            svc.SetContext(CommonSession.GetCurrent(this.KDContext.Session.AppContext.UserToken).SessionManager, this.KDContext.Session.AppContext);
            svc.InitObject(formId, "GetFormMetaData");
            return svc.GetFormMetaData4Preview("", "");
        }

        public Kingdee.BOS.JSON.JSONObject GetListUIMetadata(string formId)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                throw new Exception("{ctx == null}");
            }

            // Same order as GetUIMetadata, but initialized for list metadata and followed by
            // GetListMetadata.
            var svc = new DynamicFormMetaDataService();
            svc.SetContext(CommonSession.GetCurrent(this.KDContext.Session.AppContext.UserToken).SessionManager, this.KDContext.Session.AppContext);
            svc.InitObject(formId, "GetListMetadata"); 
            return svc.GetListMetadata();
        }

        
        public List<DomainModel> GetDomainModeList(List<int> modelIds)
        {
            return MetaDataServiceHelper.GetDomainModelList(this.KDContext.Session.AppContext, modelIds);
        }

        /// <summary>
        /// 获取领域模型列表
        /// </summary>
        /// <param name="modelIds"></param>
        /// <returns></returns>
        public List<DomainModel> GetDomainModelListExt(List<int> modelIds)
        {
            return MetaDataServiceHelper.GetDomainModelList(this.KDContext.Session.AppContext, modelIds);
        }

        public List<DomainModel> GetDomainModelList()
        {
            return MetaDataServiceHelper.GetDomainModelList(this.KDContext.Session.AppContext);
        }

        /// <summary>
        /// 获取顶级分类
        /// </summary>
        /// <returns></returns>
        public DynamicObject[] GetTopClasses()
        {

            DynamicObject[] dataObjs = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_TopClass");
            // Sorts by the Seq field, so callers receive the top classes in their configured order
            // rather than load order.
            return dataObjs.OrderBy(obj => obj["Seq"]).ToArray();

        }
        /// <summary>
        /// 获取所有子系统
        /// </summary>
        /// <returns></returns>
        public DynamicObject[] GetSubSystems()
        {

            return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_SubSystem");

        }


        /// <summary>
        /// 获取自定义包
        /// </summary>
        /// <returns></returns>
        public DynamicObject[] GetPackages()
        {
            return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_CustomPackage");
        }
        /// <summary>
        /// 通过主键获取自定义包
        /// </summary>
        /// <returns></returns>
        public DynamicObject[] GetPackagesByList(List<string> packageIds)
        {
            // Builds FID in('a','b'). Every id has its quotes doubled before it is joined. If the
            // list is empty, the condition becomes FID in(''), which matches only an empty id. A
            // null list throws before the load.
            var condition = string.Format("FID in('{0}')", String.Join("','", packageIds.Select(EscapeSqlValue)));
            return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_CustomPackage",null, OQLFilter.CreateHeadEntityFilter(condition));
        }
        /// <summary>
        /// 通过id获取子系统
        /// </summary>
        /// <param name="sSubsystemID"></param>
        /// <returns></returns>
        public DynamicObject GetSubSystemByID(string sSubsystemID)
        {
            return MetaDataServiceHelper.GetSubSystemByID(this.KDContext.Session.AppContext, sSubsystemID);
        }
        /// <summary>
        /// 加载元数据对象
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="bRuntime">是否运行时，运行时-从数据库加载</param>
        /// <returns>AbstractBusinessMetadata.</returns>
        public AbstractBusinessMetadata Load(string id, bool bRuntime = true)
        {
            // An empty layout view id is passed through, so this loads the default layout.
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(this.KDContext.Session.AppContext, id, "", bRuntime);
        }

        /// <summary>
        /// 加载元数据对象，合并扩展具体的表单
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="extendFormIds">The extend form ids.</param>
        /// <returns>AbstractBusinessMetadata.</returns>
        public AbstractBusinessMetadata Merge(string id, string[] extendFormIds)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Merge(this.KDContext.Session.AppContext, id, extendFormIds);
        }


        /// <summary>
        /// 加载业务对象的元数据
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="bRuntime">是否从数据库加载最新的</param>
        /// <returns></returns>
        public AbstractBusinessMetadata LoadLayoutView(string id, string layoutViewId="", bool bRuntime = true)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Load(this.KDContext.Session.AppContext, id, layoutViewId, bRuntime);
        }

        /// <summary>
        /// 加载业务对象的元数据
        /// </summary>
        /// <param name="baseObjectId"></param>
        /// <param name="bLoadSubObject">是否加载扩展页面相同的行业级样式</param>
        /// <returns></returns>
        public AbstractBusinessMetadata LoadBaseObjectMetaData(string baseObjectId, bool bLoadSubObject = false)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.LoadBaseObjectMetaData(this.KDContext.Session.AppContext, baseObjectId, bLoadSubObject);
        }

        /// <summary>
        /// 创建业务对象模版
        /// </summary>
        /// <param name="modelTypeID"></param>
        /// <returns></returns>
        public FormMetadata CreateFormTemplate(int modelTypeID)
        {
            // Passing a null ISV creates the template without an ISV.
            return this.CreateFormTemplateWithISV(modelTypeID, null);
        }

        /// <summary>
        /// 创建业务模版 带isv
        /// </summary>
        /// <param name="modelTypeID"></param>
        /// <param name="isv"></param>
        /// <returns></returns>
        public FormMetadata CreateFormTemplateWithISV(int modelTypeID, ISV isv)
        {
            return MetaDataServiceHelper.CreateFormTemplate(this.KDContext.Session.AppContext, modelTypeID, isv);
        }

        /// <summary>
        /// 获取所有枚举类型元数据
        /// </summary>
        /// <returns></returns>
        public List<DynamicObject> GetEnumObjectList()
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetEnumObjectList(this.KDContext.Session.AppContext);
        }

        /// <summary>
        /// 获取单据的业务服务类型
        /// </summary>
        /// <param name="typeList">未使用</param>
        /// <returns></returns>
        public DynamicObject[] GetFormBusinessServiceTypes(List<int> typeList)
        {
            // The type list is not used. Every business service type is always returned.
            return BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_FormBusinessServiceType");
        }

        /// <summary>
        /// 保存元数据
        /// </summary>
        /// <param name="metaData"></param>
        public void Save(AbstractBusinessMetadata metaData)
        {
            // The static flag is copied from the incoming metadata before saving. It is shared by
            // every AbstractElement, so it must be set before the save call reads it, and concurrent
            // saves on the same process wait for each other to keep their own setting.
            lock (updateIdToKeyLock)
            {
                AbstractElement._bUpdateIdToKey = metaData._bUpdateIdToKey;
                Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Save(this.KDContext.Session.AppContext, metaData);
            }
        }

        /// <summary>
        /// 保存元数据 for IDE
        /// </summary>
        /// <param name="metaData"></param>
        /// <returns></returns>
        public IDEOperateResult SaveForIDE(AbstractBusinessMetadata metaData)
        {
            // Sets the shared static flag first, for the same reason as Save.
            lock (updateIdToKeyLock)
            {
                AbstractElement._bUpdateIdToKey = metaData._bUpdateIdToKey;
                return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.SaveForIDE(this.KDContext.Session.AppContext, metaData);
            }
        }

        /// <summary>
        /// 保存查找类
        /// </summary>
        /// <param name="metaData">The meta data.</param>
        /// <param name="LookupClassID">The lookup class ID.</param>
        public void SaveLookupclass(AbstractBusinessMetadata metaData, string LookupClassID)
        {
            // Sets the shared static flag first, for the same reason as Save.
            lock (updateIdToKeyLock)
            {
                AbstractElement._bUpdateIdToKey = metaData._bUpdateIdToKey;
                Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.SaveLookupclass(this.KDContext.Session.AppContext, metaData, LookupClassID);
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="Id">The unique identifier.</param>
        /// <param name="currentIsv">The current isv.</param>
        public void Delete(String Id, ISV currentIsv)
        {
            Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.Delete(this.KDContext.Session.AppContext, Id, currentIsv);
        }

        /// <summary>
        /// 获取所有满足条件的单据，查找对象，业务字段列表
        /// </summary>
        /// <param name="oFilter"></param>
        /// <returns></returns>
        public List<LookUpObject> GetLookupObjects(LookUpObjectFilter oFilter)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetLookupObjects(this.KDContext.Session.AppContext, oFilter);
        }
        
        /// <summary>
        /// 基于菜单基础数据发生变化，更新单据模版菜单数据
        /// </summary>
        /// <param name="domainModel">The domain model.</param>
        /// <param name="elementType">Type of the element.</param>
        public void UpdateBarItemTmplate(BarDataManager barDataManager, DomainModel domainModel, int elementType)
        {
            Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.UpdateBarItemTmplate(this.KDContext.Session.AppContext, barDataManager, domainModel, elementType);         
        }

        /// <summary>
        /// 获取菜单模版列表
        /// </summary>
        /// <param name="elementType">Type of the element.</param>
        /// <returns>BarDataManager.</returns>
        public BarDataManager GetMenuTemplates(int elementType)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetMenuTemplates(this.KDContext.Session.AppContext, elementType);
        }

        /// <summary>
        /// 获取单据对象类型
        /// </summary>
        /// <param name="subsystemIDs"></param>
        /// <param name="modelTypes"></param>
        /// <param name="isTempalte"></param>
        /// <returns></returns>
        public DynamicObject[] GetObjectTypes(List<string> subsystemIDs, List<int> modelTypes, bool isTempalte)
        {
            // If neither list has entries, the method returns an empty array before any load. This
            // happens even when isTempalte is true, so a template-only query is never run.
            if ((subsystemIDs == null || subsystemIDs.Count == 0)
                && (modelTypes == null || modelTypes.Count == 0))
            {
                // Return an empty array.
                return new DynamicObject[0];
            }

            // Assemble the head-entity filter from whichever conditions are present.
            StringBuilder condition = new StringBuilder();
            if (subsystemIDs != null && subsystemIDs.Count > 0)
            {
                // A list holding one empty string adds no subsystem filter at all. Such a list
                // still counts as a filter request for the empty-input check above, so the query
                // runs with whatever other conditions apply.
                if (!(subsystemIDs.Count == 1 && subsystemIDs[0].Length == 0))
                {
                    condition.Append(" FSubSystemId IN(");
                    foreach (string s in subsystemIDs)
                    {
                        condition.Append("'").Append(EscapeSqlValue(s)).Append("',");
                    }
                    // The trailing '0' closes the comma left by the loop and also adds subsystem
                    // '0' to every match. Example: ["A","B"] gives FSubSystemId IN('A','B','0').
                    condition.Append("'0'").Append(")");
                }
            }

            if (modelTypes != null && modelTypes.Count > 0)
            {
                // AND is added only when an earlier clause exists, so the filter never starts with
                // a dangling AND.
                if (condition.Length > 0)
                {
                    condition.AppendLine(" AND ");
                }

                condition.AppendLine(" FModelTypeId in(");
                foreach (int m in modelTypes)
                {
                    condition.Append(m).Append(",");
                }
                // The trailing 0 closes the comma left by the loop and adds model type 0 to the
                // set. Example: [100,200] gives FModelTypeId in(100,200,0).
                condition.Append("0").Append(")");
            }

            // Restrict the results to template object types.
            if (isTempalte)
            {
                if (condition.Length > 0)
                {
                    condition.AppendLine(" AND ");
                }
                condition.AppendLine(" FIsTempalte =1 ");
            }

            return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.KDContext.Session.AppContext, "BOS_ObjectType", null, OQLFilter.CreateHeadEntityFilter(condition.ToString()));
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal. A null input
        /// returns null, and in a string join or append a null becomes empty text. Example:
        /// "O'Brien" becomes "O''Brien".
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #region 运维中心相关元数据
        public List<ConsoleSubFunc> GetSubFuncList()
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetSubFuncList(this.KDContext.Session.AppContext);
        }

        public List<ConsoleDetailFunc> GetConsoleDetailFunc(string strSubFuncID)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetConsoleDetailFunc(this.KDContext.Session.AppContext, strSubFuncID);
        }
        #endregion

        #region 表单菜单元数据处理

        /// <summary>
        /// 加载表单菜单的发布信息
        /// </summary>
        /// <returns></returns>
        public List<MenuPublishInfo> GetMenuPublishList(string filter)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetMenuPublishList(this.KDContext.Session.AppContext, filter);
        }

        /// <summary>
        /// 将传入的表单发布到菜单
        /// </summary>
        /// <param name="toPublishFormList"></param>
        public void PublishFormMenu(List<MenuPublishInfo> toPublishFormList)
        {
            Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.PublishFormMenu(this.KDContext.Session.AppContext, toPublishFormList);
        }

        /// <summary>
        /// 将传入的表单从菜单取消发布
        /// </summary>
        /// <param name="toUnPublishFormList"></param>
        public void UnPublishFormMenu(List<MenuPublishInfo> toUnPublishFormList)
        {
            Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.UnPublishFormMenu(this.KDContext.Session.AppContext, toUnPublishFormList);
        }
        #endregion


        /// <summary>
        /// 获取过滤的元数据信息
        /// </summary>
        /// <param name="typeId">The filter data type id.</param>
        /// <returns>加载元数据并过滤目前支持的，包括：Lookup,Base,Comb,DateTime属性,ComboSource和OtherGroup和控件组也不支持</returns>
        public Core.CommonFilter.FilterMetaData GetFilterMetaData(string typeId)
        {
            return Kingdee.BOS.ServiceHelper.CommonFilterServiceHelper.GetFilterMetaData(this.KDContext.Session.AppContext, typeId);
        }

        /// <summary>
        /// 获取单据的校验类型
        /// </summary>
        /// <returns></returns>
        public List<FormValidationType> GetFormValidationTypes()
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormValidationTypes(this.KDContext.Session.AppContext);
        }

        /// <summary>
        /// 是否可以编辑
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="currentIsv">The current isv.</param>
        /// <returns></returns>
        public bool CanEdit(String id, ISV currentIsv)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.CanEdit(this.KDContext.Session.AppContext, id, currentIsv);
        }

        /// <summary>
        /// 按对象类型加载元数据
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="modelTypeId">The model type id.</param>
        /// <returns></returns>
        public AbstractBusinessMetadata LoadByModelTypeId(String id, int modelTypeId)
        {
            // Always loads with the runtime flag set to true.
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.LoadByModelTypeId(this.KDContext.Session.AppContext, id, modelTypeId, true);
        }

        /// <summary>
        /// 是否存在某个对象类型
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="modelTypeId">The model type id.</param>
        /// <returns></returns>
        public bool IsExistMetaObjectType(String id, int modelTypeId)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.IsExistMetaObjectType(this.KDContext.Session.AppContext, id, modelTypeId);
        }

        /// <summary>
        /// 根据源表单和目标表单的id查询是否有转换关系
        /// </summary>
        /// <param name="sourceFormID"></param>
        /// <param name="targetFormID"></param>
        /// <returns></returns>
        public String GetConvertFlowID(string sourceFormID, string targetFormID)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetConvertFlowID(this.KDContext.Session.AppContext, sourceFormID, targetFormID);
        }

        /// <summary>
        /// 获取源表单与目标表单之间的转换规则
        /// </summary>
        /// <returns></returns>
        public List<ConvertRuleElement> GetConvertRules(string sourceFormID, string targetFormID)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetConvertRules(this.KDContext.Session.AppContext, sourceFormID, targetFormID);
        }

        /// <summary>
        /// 获取当前的可转换的单据，区分删除，新增，编辑三种情况
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        public List<ConvertBillElement> GetConvertBills(FormOperationEnum op, string formID)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetConvertBills(this.KDContext.Session.AppContext, op, formID);
        }

        /// <summary>
        /// 加载部署替换元数据对象
        /// </summary>
        /// <param name="modelTypeId">The model type id.</param>
        /// <param name="formId">The form id.</param>
        /// <returns></returns>
        public Core.Deploy.AbstractDeployMetaInfo LoadDeployMeta(int modelTypeId, string formId)
        {
            return Kingdee.BOS.ServiceHelper.Deploy.DeployMetaServiceHelper.Load(this.KDContext.Session.AppContext, modelTypeId, formId);
        }



        /// <summary>
        /// Gets the web server image key list.
        /// </summary>
        /// <returns></returns>
        public List<string> GetWebServerImageKeyList()
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetWebServerImageKeyList(this.KDContext.Session.AppContext);
        }



        /// <summary>
        /// 是否存在子类
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <returns></returns>
        public bool IsExistSubClass(String id)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.IsExistSubClass(this.KDContext.Session.AppContext, id);
        }

        /// <summary>
        /// 是否被引用
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <returns></returns>
        public bool IsExistRef(String id)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.IsExistRef(this.KDContext.Session.AppContext, id);
        }

        /// <summary>
        /// 获取带命名空间的子类
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <returns></returns>
        public List<string> GetRefMetaObject(String id)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetRefMetaObject(this.KDContext.Session.AppContext, id);
        }

        /// <summary>
        /// 是否存在对象类型 
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <returns></returns>
        public bool IsIsExistMetaObjectType(String id)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.IsExistMetaObjectType(this.KDContext.Session.AppContext, id);
        }

        /// <summary>
        /// 获取扩展页面对象类型
        /// </summary>
        /// <param name="specificFormId"></param>
        /// <returns></returns>
        public List<string> GetExtendObjectTypeId(string specificFormId)
        {
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetExtendObjectTypeId(this.KDContext.Session.AppContext, specificFormId);
        }

    }
}
