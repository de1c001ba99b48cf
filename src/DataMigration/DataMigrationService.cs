/*
 * Supports data import and migration: it loads form metadata and entities, runs SQL into DataSets,
 * builds temporary tables and imports from them, converts DataSets to dynamic entities and checks
 * them, and saves or deletes data and system parameters. Each method takes the Context explicitly
 * and forwards it to BusinessDataServiceHelper, InOutDataServiceHelper, MetaDataServiceHelper or
 * SystemParameterServiceHelper, so the target data center is chosen per call rather than taken
 * from the session. The only calls inside this class are from the three typed Load overloads to
 * Load(object). Steps such as BuildDynamicFromDataSet, CheckDynamicObject and ImportData are
 * separate calls, and this class leaves their order to the caller.
 */
using Kingdee.BOS;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.InputOutput;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.KDServiceEntity;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.BusinessEntity.BillType;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.DataMigration
{
    /// <summary>
    /// 数据迁移服务
    /// </summary>
    public class DataMigrationService : KDBaseService
    {
        /// <summary>
        /// 数据迁移服务构造函数
        /// </summary>
        /// <param name="context">方法上下文</param>
        public DataMigrationService(KDServiceContext context)
            : base(context)
        {
        }

        #region FormMetaData
        /// <summary>
        /// 根据表单FormId获取表单元数据
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="id">表单FormId</param>
        /// <returns>返回表单元数据</returns>
        public Kingdee.BOS.Core.Metadata.FormMetadata GetFormMetadata(Kingdee.BOS.Context ctx, string id)
        {
            // Metadata is looked up by form id in the data center that ctx names.
            return Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaData(ctx, id);
        }
        #endregion

        #region 加载
        /// <summary>
        /// 根据ID及实体对象类型加载对象
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="id">对象ID</param>
        /// <param name="type">实体对象类型</param>
        /// <returns>返回数据中心中对象ID对应的在客户端的表单对象</returns>
        public Kingdee.BOS.Orm.DataEntity.DynamicObject LoadByInt32(Kingdee.BOS.Context ctx, int id, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType type)
        {
            // The int is boxed to object and handed to Load, so all three typed overloads share
            // its lookup and its null result.
            return Load(ctx, id, type);
        }

        /// <summary>
        /// 根据ID及实体对象类型加载对象
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="id">对象ID</param>
        /// <param name="type">实体对象类型</param>
        /// <returns>返回数据中心中对象ID对应的在客户端的表单对象</returns>
        public Kingdee.BOS.Orm.DataEntity.DynamicObject LoadByInt64(Kingdee.BOS.Context ctx, long id, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType type)
        {
            // Same delegation as LoadByInt32, with the id passed as a long.
            return Load(ctx, id, type);
        }

        /// <summary>
        /// 根据ID及实体对象类型加载对象
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="id">对象ID</param>
        /// <param name="type">实体对象类型</param>
        /// <returns>返回数据中心中对象ID对应的在客户端的表单对象</returns>
        public Kingdee.BOS.Orm.DataEntity.DynamicObject LoadByString(Kingdee.BOS.Context ctx, string id, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType type)
        {
            // Same delegation, with the id passed as a string.
            return Load(ctx, id, type);
        }

        /// <summary>
        /// 根据ID及实体对象类型加载对象
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="id">对象ID</param>
        /// <param name="type">实体对象类型</param>
        /// <returns>返回数据中心中对象ID对应的在客户端的表单对象</returns>
        public Kingdee.BOS.Orm.DataEntity.DynamicObject Load(Kingdee.BOS.Context ctx, object id, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType type)
        {
            // The single id is wrapped in a one-element array for the batch Load, so at most one
            // object is expected back.
            DynamicObject[] objs = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(ctx, new object[] { id }, type);
            // A null or empty result means nothing matched the id, and the method returns null;
            // otherwise the first element is returned.
            if (objs != null && objs.Length > 0)
            {
                return objs[0];
            }
            return null;
        }

        /// <summary>
        /// 依据列表查询条件，获取实体数据
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="type">实体对象类型</param>
        /// <param name="queryParemeter">查询条件</param>
        /// <returns>返回对应的实体对象的数据</returns>
        public Kingdee.BOS.Orm.DataEntity.DynamicObject[] LoadEntityList(Kingdee.BOS.Context ctx, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType type, Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter queryParemeter)
        {
            // Unlike Load, this overload selects rows through the query parameter and returns the
            // whole array the helper produces.
            return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(ctx, type, queryParemeter);
        }
        #endregion

        #region 加载DataSet
        /// <summary>
        /// 加载DataSet
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="commandText">SQL语句</param>
        /// <param name="param">参数</param>
        /// <returns>返回数据中心表对应的在客户端的DataSet</returns>
        public DataSet LoadDataSet(Kingdee.BOS.Context ctx, string commandText, IDictionary<string, object> param)
        {
            // The SQL text and its parameter dictionary go to the helper unchanged, and this
            // method adds no checks.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.LoadDataSet(ctx, commandText, param);
        }
        #endregion

        #region 辅助资料导入
        #region 获取辅助资料Max序列号
        /// <summary>
        /// 获取辅助资料Max序列号
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="categoryNumber">辅助资料作用范围编码</param>
        /// <returns>返回做辅助资料最大序列号</returns>
        public int GetMaxASSISTANTDATASeq(Kingdee.BOS.Context ctx, string categoryNumber)
        {
            // The maximum sequence is scoped to the given category number.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.GetMaxASSISTANTDATASeq(ctx, categoryNumber);
        }
        #endregion
        #endregion

        #region 清除数据迁移临时表
        /// <summary>
        /// 清除数据迁移临时表
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        public void ClearDataMigrationTempTable(Kingdee.BOS.Context ctx)
        {
            // Clears the migration temporary tables in the data center that ctx names.
            Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.ClearDataMigrationTempTable(ctx);
        }
        #endregion

        #region 查看表单模板
        /// <summary>
        /// 根据FormId加载模版，若没有默认模版则使用【新建模版】
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="formId">表单FormId</param>
        /// <returns>返回客户端模版对象</returns>
        public Kingdee.BOS.Orm.DataEntity.DynamicObject LoadTemplateWithDefault(Kingdee.BOS.Context ctx, string formId)
        {
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.LoadTemplateWithDefault(ctx, formId);
        }
        #endregion

        #region 保存
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="dataObjects">数据实体</param>
        /// <returns>返回客户端的保存结果对象</returns>
        public DynamicObject[] Save(Context ctx, DynamicObject[] dataObjects)
        {
            // Returns whatever array the helper produces for the saved objects.
            return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Save(ctx, dataObjects);
        }
        #endregion

        #region 系统参数
        /// <summary>
        /// 加载一个系统参数
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="acctBookId">账簿ID</param>
        /// <param name="parameterObjId">参数FormId</param>
        /// <returns>返回系统参数数据对象</returns>
        public DynamicObject LoadSystemParamter(Kingdee.BOS.Context ctx, long orgId, long acctBookId, string parameterObjId)
        {
            // orgId and acctBookId choose which copy of the parameter is loaded, and the last two
            // arguments are fixed at 0L and true.
            return Kingdee.BOS.ServiceHelper.SystemParameterServiceHelper.Load(ctx, orgId, acctBookId, parameterObjId, 0L, true);
        }

        /// <summary>
        /// 保存一个系统参数
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="info">参数表BusinessInfo</param>
        /// <param name="obj">保存的业务对象</param>
        /// <param name="orgId">组织ID</param>
        /// <param name="acctBookId">账簿ID</param>
        /// <param name="ignoreWarning">是否忽略警告</param>
        /// <returns>返回客户端操作结果对</returns>
        public IOperationResult SaveSystemParamter(Kingdee.BOS.Context ctx, BusinessInfo info, DynamicObject obj, long orgId, long acctBookId, bool ignoreWarning)
        {
            // The trailing arguments are fixed at 0L and an empty string, and ignoreWarning is
            // passed through as given.
            return Kingdee.BOS.ServiceHelper.SystemParameterServiceHelper.Save(ctx, info, obj, orgId, acctBookId, ignoreWarning, 0L, "");
        }
        #endregion

        #region 删除
        /// <summary>
        /// 删除方法
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="ids">数据实体ID列表</param>
        /// <param name="type">实体对象类型</param>
        /// <returns>返回客户端的删除结果标识</returns>
        public bool Delete(Kingdee.BOS.Context ctx, object[] ids, Kingdee.BOS.Orm.Metadata.DataEntity.DynamicObjectType type)
        {
            // The helper's result is not read, so this method returns true whenever Delete
            // completes without throwing.
            Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Delete(ctx, ids, type);

            return true;
        }
        #endregion

        #region 导入数据
        #region 构建临时表方法
        /// <summary>
        /// 构建临时表方法
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="entityDatas">实体数据集合</param>
        /// <param name="meta">表单元数据</param>
        /// <param name="pageCount">每页显示的数据行的数量</param>
        /// <param name="pageIndex">当前页的页码</param>
        /// <returns>返回表单元数据，该元数据中包含临时表对应的信息</returns>
        public Kingdee.BOS.Core.Metadata.FormMetadata BuildTempTable(Kingdee.BOS.Context ctx, DynamicObject[] entityDatas, Kingdee.BOS.Core.Metadata.FormMetadata meta, int pageCount = 1, int pageIndex = 0)
        {
            // When the caller omits them, pageCount defaults to 1 and pageIndex to 0.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.BuildTempTable(ctx, entityDatas, meta, pageCount, pageIndex);
        }
        #endregion

        #region 从临时表导入数据
        /// <summary>
        /// 从临时表导入数据
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="e">从临时表导入数据的参数</param>
        /// <returns>返回数据格式转换的操作结果对应的在客户端的数据迁移操作结果对象</returns>
        public Kingdee.BOS.Core.DynamicForm.DataMigrationOperationResult ImportDataFromTempTable(Kingdee.BOS.Context ctx, ImportDataFromTempTableEventArg e)
        {
            // The as-cast turns any result that is not a DataMigrationOperationResult into null
            // instead of throwing, so callers must handle a null result.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.ImportDataFromTempTable(ctx, e) as Kingdee.BOS.Core.DynamicForm.DataMigrationOperationResult;
        }
        #endregion

        #region 返回指定单据的单据类型
        /// <summary>
        /// 返回指定单据的单据类型
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="formId">表单Id，BOS.GL.ByHand</param>
        /// <param name="fieldName">字段名，若不指定请使用“&”连接，如指定，则只返回满足条件的单据类型</param>
        /// <param name="fieldvalue">字段值，若不指定请使用“&”连接。如指定，则只返回满足条件的单据类型</param>
        /// <param name="paraFormID">参数表单的表单Id，BAS.ADMIN.BillTypePara</param>
        /// <returns>返回单据类型列表对象</returns>
        public List<SimpleBillType> GetBillTypeInfos(Context ctx, string formId, string fieldName, string fieldvalue, string paraFormID)
        {
            // All four filter strings are passed unchanged to the helper, which applies the
            // conventions described above.
            return Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.GetBillTypeInfos(ctx, formId, fieldName, fieldvalue, paraFormID);
        }
        #endregion
        #endregion

        #region DataSet构造DynamicObjectCollection
        /// <summary>
        /// 动态实体构造
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="buildType">构造方式</param>
        /// <param name="businessInfo">表单元数据对象</param>
        /// <param name="oset">数据源</param>
        /// <returns>返回动态实体构造结果</returns>
        public Kingdee.BOS.Core.ExtendedDataEntitySet BuildDynamicFromDataSet(Kingdee.BOS.Context ctx, int buildType, Kingdee.BOS.Core.Metadata.FormMetadata businessInfo, DataSet oset)
        {
            // The int is cast to BuildType without a range check, so an undefined value reaches
            // the helper as that enum value.
            InputOutputParameter para = new InputOutputParameter(businessInfo.BusinessInfo, (BuildType)buildType);
            // The DataSet becomes the parameter's Source, and the helper builds the entities from
            // it.
            para.Source = oset;
            // The helper needs an operation result by reference, so a new
            // ImportDataOperationResult fills that slot.
            Kingdee.BOS.Core.DynamicForm.IOperationResult result = new Kingdee.BOS.Core.DynamicForm.ImportDataOperationResult();

            // Only the built entity set is returned to the caller.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.BuildDynamicFromDataSet(ctx, para, ref result);
        }
        #endregion

        #region 校验DataSet
        /// <summary>
        /// 校验DataSet
        /// </summary>
        /// <param name="dataSet">数据源</param>
        /// <param name="businessInfo">表单元数据对象</param>
        /// <param name="result">操作结果</param>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <returns>返回校验结果</returns>
        public bool CheckDataTable(DataSet dataSet, Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo, ref Kingdee.BOS.Core.DynamicForm.IOperationResult result, Context ctx)
        {
            // result is passed by ref, so whatever the helper assigns or fills in is what the
            // caller sees afterwards.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.CheckDataTable(dataSet, businessInfo, ref result, ctx);
        }
        #endregion

        #region 校验动态实体集合
        /// <summary>
        /// 校验动态实体集合
        /// </summary>
        /// <param name="extendedDataEntitySet">扩张数据实体集合</param>
        /// <param name="businessInfo">表单元数据对象</param>
        /// <param name="result">操作结果</param>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <returns>返回动态实体集合校验结果</returns>
        public bool CheckDynamicObject(Kingdee.BOS.Core.ExtendedDataEntitySet extendedDataEntitySet, Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo, ref Kingdee.BOS.Core.DynamicForm.IOperationResult result, Context ctx)
        {
            // Same by-ref pattern as CheckDataTable, applied to already built entities instead of
            // a raw DataSet.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.CheckDynamicObject(extendedDataEntitySet, businessInfo, ref result, ctx);
        }
        #endregion

        #region 导入实体集合
        /// <summary>
        /// 导入实体集合
        /// </summary>
        /// <param name="dataEntitySet">数据实体集合</param>
        /// <param name="businessInfo">表单元数据对象</param>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="option">操作标识</param>
        /// <returns>返回操作结果对象，该结果为客户端的操作结果对象</returns>
        public IOperationResult ImportData(Kingdee.BOS.Core.ExtendedDataEntitySet dataEntitySet, Kingdee.BOS.Core.Metadata.BusinessInfo businessInfo, Kingdee.BOS.Context ctx, OperateOption option)
        {
            // An empty string is inserted as the fourth argument, between ctx and option.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.ImportData(dataEntitySet, businessInfo, ctx, "", option);
        }
        #endregion

        /// <summary>
        /// 获取DataSet模板
        /// </summary>
        /// <param name="ctx">数据中心连接上下文</param>
        /// <param name="businessInfo">表单元数据对象</param>
        /// <returns>返回模版数据</returns>
        public DataSet GetImportTemplateData(Context ctx, BusinessInfo businessInfo)
        {
            // Returns the helper's template DataSet for the given business metadata.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.GetImportTemplateData(ctx, businessInfo);
        }

        #region 定制升级数据
        /// <summary>
        /// 定制升级数据
        /// </summary>
        /// <param name="ctx">上下文</param>
        /// <param name="source">直连上下文</param>
        /// <param name="plugName">插件名称</param>
        /// <param name="globalVariable">全局变量</param>
        /// <returns>操作结果</returns>
        public Kingdee.BOS.Core.DynamicForm.IOperationResult CustomUpgradeData(Context ctx, Context source, string plugName, Dictionary<string, object> globalVariable)
        {
            // ctx and source are two separate contexts, and both go to the helper together with
            // the plugin name and the variable dictionary.
            return Kingdee.BOS.ServiceHelper.InOutDataServiceHelper.CustomUpgradeData(ctx, source, plugName, globalVariable);
        }
        #endregion
    }
}
