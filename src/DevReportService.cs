/*
 * Serves the report designer: it reads, saves and deletes report definitions, fetches business,
 * schema and list data for binding, translates KSQL and lists server fonts. Every data method
 * first checks the session's AppContext, returns null (false for SaveReport and DeleteReport) when
 * it is missing, and otherwise forwards to DevReportServiceHelper with that context.
 * GetServerInstalledFonts is the one method that skips this check and reads the fonts directly.
 */
using System;
using Kingdee.BOS;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.KDServiceFx.Security;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.Report;
using System.Drawing.Text;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Enums;

namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
    /// <summary>
    /// 报表服务类
    /// </summary>
    public class DevReportService : KDBaseService
    {
        /// <summary>
        /// 报表服务构造函数
        /// </summary>
        /// <param name="context">方法上下文</param>
        public DevReportService(KDServiceContext context)
            :base(context)
        {
        }
 
        /// <summary>
        /// 获取报表 
        /// </summary>
        /// <param name="reportID">报表ID</param>
        /// <returns>报表数据集</returns>
        public DataSet GetReportDetail(string reportID)
        {
            // A null return can mean either no session context or a null result from the helper,
            // and the caller cannot tell which.
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            return DevReportServiceHelper.GetReportDetail(this.KDContext.Session.AppContext, reportID);
        }

        /// <summary>
        /// 获取报表列表集，与GetReportDetail不同，返回的结果中不含FileData
        /// </summary>
        /// <param name="SubSystemIDs">子系统ID</param>
        /// <param name="ReporType">报表类型</param>
        /// <returns>报表列表集</returns>
        public DataSet GetReports(string[] SubSystemIDs, BOSEnums.Enu_DevReportType ReporType)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // The subsystem ids and the report type together choose which report definitions are
            // listed.
            return DevReportServiceHelper.GetReports(this.KDContext.Session.AppContext, SubSystemIDs,ReporType);
        }

        /// <summary>
        /// 保存报表
        /// </summary>
        /// <param name="ds">报表数据集</param>
        /// <returns>是否已保存</returns>
        public bool SaveReport(DataSet ds)
        {
            // A false result here means there was no session context, which looks the same to the
            // caller as a failed save.
            if (this.KDContext.Session.AppContext == null)
            {
                return false;
            }
            return DevReportServiceHelper.SaveReport(this.KDContext.Session.AppContext, ds);
        }


        /// <summary>
        /// 删除报表
        /// </summary>
        /// <param name="reportId">报表ID</param>
        /// <returns>是否已删除</returns>
        public bool DeleteReport(string reportId)
        {
            // Same guard as SaveReport: no session context gives false before any delete is
            // attempted.
            if (this.KDContext.Session.AppContext == null)
            {
                return false;
            }
            return DevReportServiceHelper.DeleteReport(this.KDContext.Session.AppContext, reportId);
        }


        /// <summary>
        /// 根据单据或基础资料ID，获取业务对象数据
        /// </summary>
        /// <param name="info">单据元数据</param>
        /// <param name="billId">单据或基础资料id</param>
        /// <returns>业务对象数据集</returns>
        public DataSet GetBusinessObjectData(BusinessInfo info, object billId)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // billId is typed as object, so the key reaches the helper unchanged whatever its
            // type.
            return DevReportServiceHelper.GetBusinessObjectData(this.KDContext.Session.AppContext, info, billId);
        }

        /// <summary>
        /// 获取基于查询模式的元数据
        /// </summary>
        /// <param name="formId">表单ID</param>
        /// <returns>数据集和字段关系字典</returns>
        public Tuple<DataSet, Dictionary<string, string>> GetSchemaData(string formId)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // The tuple pairs the schema DataSet with a dictionary of field relations built for
            // the same form.
            return DevReportServiceHelper.GetSchemaData(this.KDContext.Session.AppContext, formId);
        }
        
    
        /// <summary>
        /// 根据表单Id、报表Id和主键获取报表数据
        /// </summary>
        /// <param name="formId">表单Id</param>
        /// <param name="reportId">报表Id</param>
        /// <param name="pkArray">主键数组</param>
        /// <returns>DataSet</returns>
        public DataSet GetBillData(string formId, string reportId, object[] pkArray)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // Each value in pkArray is a key of a record whose data is returned, read through the
            // given form and report.
            return DevReportServiceHelper.GetBillData(this.KDContext.Session.AppContext, formId, reportId, pkArray);
        }

        /// <summary>
        /// 根据单据ID获取单据最近相应的报表ID
        /// </summary>
        /// <param name="BillFormId">单据ID</param>
        /// <returns>最近相应的报表ID</returns>
        public string GetReportIdByBillFormId(string BillFormId)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // Returns null when there is no session context, the same value the helper may return
            // when nothing matches.
            return DevReportServiceHelper.GetReportIdByBillFormId(this.KDContext.Session.AppContext, BillFormId);
        }

        /// <summary>
        /// 将KSQL翻译为目标数据库的SQL
        /// </summary>
        /// <param name="kSQL">kSQL</param>
        /// <param name="targetDbTypes">目标数据库类型</param>
        /// <returns>翻译后的SQL</returns>
        public string TranslateKSQL(string kSQL, int[] targetDbTypes)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // The KSQL text and the target type codes go to the helper, which returns one
            // translated SQL string.
            return DevReportServiceHelper.TranslateKSQL(this.KDContext.Session.AppContext, kSQL, targetDbTypes);
        }

        /// <summary>
        /// 获取服务器端安装的字体
        /// </summary>
        /// <returns>字体</returns>
        public string[] GetServerInstalledFonts()
        {
            // InstalledFontCollection is disposable, and using releases it when the block ends.
            using (InstalledFontCollection collection = new InstalledFontCollection())
            {
                // ToArray copies the family names before the collection is disposed, so the
                // returned array holds one name per installed font family.
                return collection.Families.Select(f => f.Name).ToArray();
            }
        }

        /// <summary>
        /// 获取字段关联关系
        /// </summary>
        /// <param name="formId">表单ID</param>
        /// <returns>字段关联关系字典</returns>
        public Dictionary<string, List<Kingdee.BOS.Core.Metadata.QueryElement.SelectField>> GetSelectRefFieldsMap(string formId)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // The dictionary maps keys to lists of SelectField for the given form.
            return DevReportServiceHelper.GetSelectRefFieldsMap(this.KDContext.Session.AppContext, formId);
        }

        /// <summary>
        /// 获取列表报表数据
        /// </summary>
        /// <param name="FormId">表单FormId</param>
        /// <param name="ColumnInfo">列信息</param>
        /// <param name="strOrderByClauseWihtKey">自定义排序条件</param>
        /// <param name="strFilterClauseWihtKey">自定义筛选条件</param>
        /// <returns>报表数据集</returns>
        public DataSet GetListReportData(string FormId, List<ColumnField> ColumnInfo, string strOrderByClauseWihtKey, string strFilterClauseWihtKey)
        {
            if (this.KDContext.Session.AppContext == null)
            {
                return null;
            }
            // The order and filter clauses go to the helper as raw strings together with the
            // column list.
            return DevReportServiceHelper.GetListReportData(this.KDContext.Session.AppContext, FormId, ColumnInfo, strOrderByClauseWihtKey,strFilterClauseWihtKey);
        }
    }
}
