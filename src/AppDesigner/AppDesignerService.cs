/*
 * Reads and writes designer-related database rows for callers of this service, running hand-built
 * SQL through DBServiceHelper against the session's application context. Most single-value lookups
 * share one shape: run a query, then return null (or an empty string) when no row or a blank first
 * cell comes back, else the first cell as text. String arguments placed inside quoted SQL literals
 * go through EscapeSqlValue, while table names, column names and raw filters are inserted as
 * given. The GetAssistantDataEntry overloads combine GetInsertScriptID with SQLScriptService to
 * gather insert scripts for an assistant-data head and its entries. GetInhertFormID walks form
 * inheritance recursively through GetInhert.
 */
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.ServicesStub.Metadata;
using Kingdee.BOS;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.AppDesigner
{
    /// <summary>
    /// 获取已安装包数据和数据库直接执行SQL服务
    /// </summary>
    public class AppDesignerService : KDBaseService
    {        
        /// <summary>
        /// Passes the request context to KDBaseService; every method reads its session and
        /// application context from the KDContext kept there.
        /// </summary>
        public AppDesignerService(KDServiceContext context) : base(context)
        {

        }

        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Doubling each single quote keeps a value inside a quoted SQL literal, e.g. it's
            // becomes it''s; null comes back as null, which string.Format renders as empty, so the
            // literal becomes ''.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 直接执行SQL
        /// </summary>
        /// <param name="strSQL">SQL语句</param>
        /// <param name="paramList">参数列表</param>
        public void RunSql(string strSQL, List<SqlParam> paramList)
        {
            // Unlike the other methods, values can be bound through paramList instead of being
            // formatted into the statement text.
            var ctx = this.KDContext.Session.AppContext;
            DBServiceHelper.Execute(ctx, strSQL, paramList);          
        }

        /// <summary>
        /// 取已安装包[返回数据包括fieldkey,fieldname,fieldversion,fisvid,fdevcode]
        /// </summary>
        /// <returns></returns>
        public DataTable GetInstalledPackage()
        {
            var ctx = this.KDContext.Session.AppContext;
            // The left join keeps packages that have no name row for locale 2052, leaving
            // fieldname null; newest install date first, and the aliases are the column names
            // callers read.
            var strSQL = @"select a.fpkgid as fieldkey,b.fname as fieldname,a.fversion as fieldversion,a.fisvid,a.fdevcode from t_bos_installedpackage a left join t_bos_installedpackage_l b on a.fpkgid=b.fpkgid and b.flocaleid=2052 order by a.fdate desc"; 
            // Tables[0] is the single result set this query produces.
            return DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
        }

        /// <summary>
        /// 取元数据对象类型
        /// </summary>
        /// <returns></returns>
        public DynamicObjectCollection GetDymDocMent()
        {
            var ctx = this.KDContext.Session.AppContext; 
            // The left join keeps element types lacking a 2052-locale name, with FNAME null for
            // them.
            var strSQL = @"select a.FID,b.FNAME from T_MDL_ELEMENTTYPE a left join T_MDL_ELEMENTTYPE_L b on a.FID=b.FID and b.FLOCALEID=2052";
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }

        /// <summary>
        /// 取表结构（导出表数据使用）
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DataTable GetExportData(string tableName)
        {
            var ctx = this.KDContext.Session.AppContext;
            // The condition 1>2 is never true, so no rows come back, but the DataTable still
            // carries the table's columns and their types, which is what the export needs.
            var strSQL = string.Format(@"SELECT * FROM {0} WHERE 1>2", tableName);
            return DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
        }
        /// <summary>
        /// 根据对象类型ID，取权限类型
        /// </summary>
        /// <param name="objectTypeID"></param>
        /// <returns></returns>
        public string GetPermissionObjectID(string objectTypeID)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Null comes back both when no mapping row exists and when the first value is null or
            // blank, since a database null converts to an empty string; with several rows only the
            // first counts.
            var strSQL = string.Format(@"select FPERMISSIONOBJECTID from t_sec_ObjectTypepermission where FOBJECTTYPEID='{0}'", EscapeSqlValue(objectTypeID));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable.Rows[0][0].ToString();
        }

        /// <summary>
        /// Existence check: returns the id as stored when T_META_CONSOLESUBFUNC has a row with that
        /// FSubFuncID, otherwise null.
        /// </summary>
        public string GetSubFuncID(string subFuncId)
        {
            var ctx = this.KDContext.Session.AppContext;
            var strSQL = string.Format(@"select FSubFuncID from {0} where {1}", 
                                "T_META_CONSOLESUBFUNC", string.Format("FSubFuncID='{0}'", EscapeSqlValue(subFuncId)));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable.Rows[0][0].ToString();
        }
        /// <summary>
        /// The argument is compared with FDetailFuncId in T_META_CONSOLEDETAIL; the stored id comes
        /// back when found and non-blank, otherwise null.
        /// </summary>
        public string GetDetailFuncID(string subFuncId)
        {
            var ctx = this.KDContext.Session.AppContext;
            var strSQL = string.Format(@"select FDetailFuncId from {0} where {1}",
                                "T_META_CONSOLEDETAIL", string.Format("FDetailFuncId='{0}'", EscapeSqlValue(subFuncId)));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable.Rows[0][0].ToString();
        }        

        /// <summary>
        /// 根据表单ID，取单据类型
        /// </summary>
        /// <param name="billFormId"></param>
        /// <returns></returns>
        public DataTable GetBillType(string billFormId)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Returns the whole table of bill type ids, but null when there are none or the first
            // id is blank, so callers must null-check before reading Rows.
            var strSQL = string.Format(@"SELECT FBILLTYPEID FROM T_BAS_BILLTYPE where FBILLFORMID='{0}'", EscapeSqlValue(billFormId));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable;
        }

        /// <summary>
        /// Collects the non-blank values of idColumnName from rows of tableName matching idFilter,
        /// a raw SQL condition such as FID='x'; all three arguments are inserted as given, so
        /// callers escape any literal first, as GetAssistantDataEntry does.
        /// </summary>
        public List<string> GetInsertScriptID(string tableName, string idColumnName, string idFilter)
        {
            var ctx = this.KDContext.Session.AppContext;
            var fieldList = new List<string>();
            var strSQL = string.Format(@"SELECT {0} FROM {1}  where {2}",idColumnName,  tableName, idFilter);
            var dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    // A database null converts to an empty string and is skipped by the blank
                    // test; when nothing matches the result is an empty list, never null.
                    if (row[idColumnName] == null || string.IsNullOrWhiteSpace(row[idColumnName].ToString())) continue;                
                    var str = row[idColumnName].ToString();
                    fieldList.Add(str);
                }
            }
            return fieldList;
        }
        /// <summary>
        /// 取控制台配置机表
        /// </summary>
        /// <param name="metaItemId"></param>
        /// <returns></returns>
        public DataTable GetConsoleDetail(string metaItemId)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Inner joins drop detail rows lacking a 2052-locale name for either the detail or its
            // sub-function; each remaining row pairs one detail function of the object with its
            // sub-function.
            var strSQL = string.Format(@"select a.fdetailfuncid,b.fname as detailsname,a.fsubfuncid,c.fname as subname from t_meta_consoledetail a inner join t_meta_consoledetail_l b on a.fdetailfuncid=b.fdetailfuncid inner join t_meta_consolesubfunc_l c on a.fsubfuncid=c.fsubfuncid where  a.fobjectid='{0}' and b.flocaleid=2052 and c.flocaleid=2052", EscapeSqlValue(metaItemId));
            return DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
        }

         /// <summary>
         /// 取form表当前版本号
         /// </summary>
         /// <param name="fid"></param>
         /// <returns></returns>
        public string GetVersion(string fid)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Version of the object type row with this FID; null when the row is missing or its
            // version is blank.
            var strSQL = string.Format(@"SELECT FVERSION FROM {0} WHERE FID = '{1}'", "T_META_OBJECTTYPE", EscapeSqlValue(fid));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable.Rows[0][0].ToString();
        }

        /// <summary>
        /// 根据基础资料ID，取基础资料ID
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public string GetAssistantDataID(string fid)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Existence check on assistant-data types: the FID comes back when present, otherwise
            // null.
            var strSQL = string.Format(@"SELECT FID FROM T_BAS_ASSISTANTDATA where FID='{0}'", EscapeSqlValue(fid));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable.Rows[0][0].ToString();
        }

        /// <summary>
        /// 非系统预置的基础资料
        /// </summary>
        public DynamicObjectCollection GetAssistantDataUnSysPreset()
        {
            var ctx = this.KDContext.Session.AppContext;
            // Selects types that are either not preset themselves or are preset but own at least
            // one non-preset entry; names use the current culture's LCID instead of a fixed
            // locale, and a missing top-class name leaves TOPCLASSNAME null because of the left
            // join.
            var strSQL = string.Format(
                  @"select e.FID, f.FNAME, g.FNAME as TOPCLASSNAME  from T_BAS_ASSISTANTDATA e 
                inner join T_BAS_ASSISTANTDATA_L f on e.FID=f.FID 
                left join T_META_TOPCLASS_L g on g.FTOPCLASSID=e.FTOPCLASSID and g.FLOCALEID={0}
                where e.FID 
                in (select distinct FID from T_BAS_ASSISTANTDATA where FISSYSPRESET=0
                union
                select distinct a.FID from T_BAS_ASSISTANTDATA a inner join T_BAS_ASSISTANTDATAENTRY b
                on a.FID=b.FID and a.FISSYSPRESET=1 and b.FISSYSPRESET=0)
                and  f.FLOCALEID= {0}  order by TOPCLASSNAME", ctx.CurrentThread.CurrentCulture.LCID);
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }
        /// <summary>
        /// 是否系统预置的基础资料表
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public bool IsSystemPresetAssistantData(string fid)
        {
            // Uses the same set as GetAssistantDataUnSysPreset: an fid inside it (non-preset, or
            // preset with a non-preset entry) gives false, and any fid outside it, including one
            // that does not exist, gives true.
            var strSQL = string.Format(@"select FID  from  T_BAS_ASSISTANTDATA where FID 
                 in (select distinct FID from T_BAS_ASSISTANTDATA where FISSYSPRESET=0
                union
                select distinct a.FID from T_BAS_ASSISTANTDATA a inner join T_BAS_ASSISTANTDATAENTRY b
                on a.FID=b.FID and a.FISSYSPRESET=1 and b.FISSYSPRESET=0)
                and FID='{0}'", EscapeSqlValue(fid));
            var ctx = this.KDContext.Session.AppContext;
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count > 0 && !string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 根据基础资料ID，取系统基础资料的相应记录
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetAssistantDataEntry(string fid)
        {
            // Builds one insert-script dictionary per table slice in a fixed order: head, head
            // localisation, then for each entry its localisation followed by the entry row, all
            // with every column ("*"). Two entries, for example, give 2 + 2×2 = 6 items.
            var scriptService = new SQLScriptService(base.KDContext);
            var objList = new List<Dictionary<string, string>>();
            objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATA", OQLFilter.CreateHeadEntityFilter(string.Format("FID='{0}'", EscapeSqlValue(fid))), "", "", "*", null));
            objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATA_L", OQLFilter.CreateHeadEntityFilter(string.Format("FID='{0}'", EscapeSqlValue(fid))), "", "", "*", null));
            // Entry ids are read first so that each entry's scripts can be filtered by FENTRYID;
            // every id is escaped again before it is quoted.
            var entryIDList = GetInsertScriptID("T_BAS_ASSISTANTDATAENTRY", "FENTRYID", string.Format("FID='{0}'", EscapeSqlValue(fid)));
            foreach (var entryId in entryIDList)
            {
                objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATAENTRY_L", OQLFilter.CreateHeadEntityFilter(string.Format("FENTRYID='{0}'", EscapeSqlValue(entryId))), "", "", "*", null));
                objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATAENTRY", OQLFilter.CreateHeadEntityFilter(string.Format("FENTRYID='{0}'", EscapeSqlValue(entryId))), "", "", "*", null));
            }
            return objList;
        }
        /// <summary>
        /// 根据基础资料ID，取系统基础资料的相应记录
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetAssistantDataEntry(string fid, string selectKey, string selectKeyL, string selectEntryKey, string selectEntryKeyL)
        {
            var scriptService = new SQLScriptService(base.KDContext);
            var objList = new List<Dictionary<string, string>>();
            objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATA", OQLFilter.CreateHeadEntityFilter(string.Format("FID='{0}'", EscapeSqlValue(fid))), "", "", selectKey, null));
            objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATA_L", OQLFilter.CreateHeadEntityFilter(string.Format("FID='{0}'", EscapeSqlValue(fid))), "", "", selectKeyL, null));
            var entryIDList = GetInsertScriptID("T_BAS_ASSISTANTDATAENTRY", "FENTRYID", string.Format("FID='{0}'", EscapeSqlValue(fid)));
            foreach (var entryId in entryIDList)
            {
                objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATAENTRY_L", OQLFilter.CreateHeadEntityFilter(string.Format("FENTRYID='{0}'", EscapeSqlValue(entryId))), "", "", selectEntryKeyL, null));
                objList.Add(scriptService.GenInsertSQLScript("", "T_BAS_ASSISTANTDATAENTRY", OQLFilter.CreateHeadEntityFilter(string.Format("FENTRYID='{0}'", EscapeSqlValue(entryId))), "", "", selectEntryKey, null));
            }
            return objList;
        }

        /// <summary>
        /// 根据过滤方案ID，取过滤方案
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public string GetFilterPlanID(string fid)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Existence check on filter schemes: the scheme id when present and non-blank,
            // otherwise null.
            var strSQL = string.Format(@"SELECT FSCHEMEID FROM T_BAS_FILTERSCHEME where FSCHEMEID='{0}'", EscapeSqlValue(fid));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable.Rows[0][0].ToString();
        }
        /// <summary>
        /// 取过滤方案
        /// </summary>
        /// <returns></returns>
        public DynamicObjectCollection GetFilterPlan()
        {
            var ctx = this.KDContext.Session.AppContext;
            // With no locale filter, a scheme appears once for each pair of matching rows in the
            // two _L tables, e.g. two locales in each give four rows; GetFilterPlanByFormID limits
            // both to 2052.
            var strSQL = 
                @"SELECT A.FSCHEMEID, B.FDESCRIPTION, A.FISDEFAULT, C.FNAME, A.FSCHEME FROM T_BAS_FILTERSCHEME  A
                INNER JOIN T_BAS_FILTERSCHEME_L B ON A.FSCHEMEID=B.FSCHEMEID
                INNER JOIN T_META_OBJECTTYPE_L C ON A.FFORMID=C.FID";
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }

        public DynamicObjectCollection GetFilterPlanByFormID(string fid)
        {
            var ctx = this.KDContext.Session.AppContext; 
            // Schemes of one form only, with both the description and the form name restricted to
            // locale 2052; the inner joins drop schemes lacking either name.
            var strSQL = string.Format(
                @"SELECT A.FSCHEMEID, B.FDESCRIPTION, A.FISDEFAULT, C.FNAME, A.FSCHEME FROM T_BAS_FILTERSCHEME  A
                INNER JOIN T_BAS_FILTERSCHEME_L B ON A.FSCHEMEID=B.FSCHEMEID
                INNER JOIN T_META_OBJECTTYPE_L C ON A.FFORMID=C.FID 
                WHERE A.FFORMID='{0}' AND B.FLOCALEID=2052 AND C.FLOCALEID=2052", EscapeSqlValue(fid));
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }

        /// <summary>
        /// 取数据规则
        /// </summary>
        /// <returns></returns>
        public DynamicObjectCollection GetDataRule()
        {
            var ctx = this.KDContext.Session.AppContext;
            // Object-type and rule names are both restricted to locale 2052, and the inner joins
            // drop rules lacking either name row.
            var strSQL =
                @"select a.FITEMID, a.FNUMBER, a.FISDEFAULT, c.FNAME, b.FNAME as FOBJECTNAME from T_SEC_DATARULE a 
             inner join T_META_OBJECTTYPE_L b on a.FOBJECTTYPEID=b.FID
　　　   inner join T_SEC_DATARULE_L c  on a.FITEMID=c.FITEMID where b.FLOCALEID=2052 and c.FLOCALEID=2052";
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }

        public string GetRoleDataID(string fid)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Existence check on roles: the role id when present and non-blank, otherwise null.
            var strSQL = string.Format(@"SELECT FROLEID FROM T_SEC_ROLE where FROLEID='{0}'", EscapeSqlValue(fid));
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count == 0 || string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()))
            {
                return null;
            }
            return dataTable.Rows[0][0].ToString();
        }

        /// <summary>
        /// 取角色数据
        /// </summary>
        /// <returns></returns>
        public DynamicObjectCollection GetRoleData()
        {
            var ctx = this.KDContext.Session.AppContext;
            // No locale filter, so a role is listed once per localisation row it has.
            var strSQL =
                @"select a.FROLEID, a.FNUMBER, b.FNAME, a.FISDEFAULT from T_SEC_ROLE a inner join T_SEC_ROLE_L b on a.FROLEID=b.FROLEID";
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }
        /// <summary>
        /// 是否系统预置的角色
        /// </summary>
        /// <param name="fid"></param>
        /// <returns></returns>
        public bool IsSystemPresetRoleData(string fid)
        {
            // True only when the role's FISDEFAULT renders exactly as "1"; a missing role, a blank
            // value or any other text gives false.
            var strSQL = string.Format(@"select FISDEFAULT from T_SEC_ROLE where FROLEID = '{0}'", EscapeSqlValue(fid));
            var ctx = this.KDContext.Session.AppContext;
            DataTable dataTable = DBServiceHelper.ExecuteDataSet(ctx, strSQL).Tables[0];
            if (dataTable.Rows.Count > 0 && !string.IsNullOrWhiteSpace(dataTable.Rows[0][0].ToString()) 
                && dataTable.Rows[0][0].ToString() == "1")
            {
                return true;
            }
            return false;
        }

        public string GetFieldContent(string tableName, string fidFieldName,string fid, string lookupFieldName)
        {
            string fieldValue = "";
            var ctx = this.KDContext.Session.AppContext;
            // Only fid is escaped; the table and both column names are inserted as given.
            var strSQL = string.Format(@"SELECT {0} FROM {1} WHERE {2}='{3}'",  lookupFieldName, tableName, fidFieldName ,EscapeSqlValue(fid));
            DynamicObjectCollection dynamicObjects = DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
            // Only the first returned row is read, so among duplicates the first one wins; no
            // match leaves the result as "" rather than null.
            if (dynamicObjects != null && dynamicObjects.Count > 0)
            {
                foreach (var row in dynamicObjects)
                {
                    fieldValue = row[lookupFieldName].ToString();
                    break;
                }
            }
            return fieldValue;
        }

        public bool SynAppDev(string oldCode, string devCodeId, string devCodeName)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Moves every installed package whose FDEVCODE equals oldCode over to the new
            // FISVID/FDEVCODE pair.
            var strSQL = string.Format(@"update T_BOS_INSTALLEDPACKAGE set FISVID='{0}',FDEVCODE='{1}' where FDEVCODE='{2}'", EscapeSqlValue(devCodeId), EscapeSqlValue(devCodeName), EscapeSqlValue(oldCode));
            DBServiceHelper.Execute(ctx, strSQL);         
            // True comes back once Execute returns, whether zero or many rows changed.
            return true;
        }

        /// <summary>
        /// 取系统参数列表
        /// </summary>
        /// <returns></returns>
        public DynamicObjectCollection GetSysParamList()
        {
            var ctx = this.KDContext.Session.AppContext;
            // Every localisation join uses the current culture's LCID; organization and account
            // book are left joins, so ORGNAME and BOOKNAME may be null, while parameters whose
            // object type, subsystem or top class lacks a name in that locale are dropped by the
            // inner joins.
            var strSQL = string.Format(@"select a.FID,a.FORGID,a.FACCTBOOKID,a.FPARAMETEROBJID,a.FACCTPOLICYID,c.FNAME as BILLNAME,e.FNAME as SUBNAME,f.FNAME as TOPNAME,g.FNAME as ORGNAME,h.FNAME as BOOKNAME from T_BAS_SYSPARAMETER a inner join T_META_OBJECTTYPE b on a.FPARAMETEROBJID=b.FID inner join T_META_OBJECTTYPE_L c on b.FID=c.FID inner join T_META_SUBSYSTEM d on b.FSUBSYSID=d.FID inner join T_META_SUBSYSTEM_L e on d.FID=e.FID inner join T_META_TOPCLASS_L f on d.FTOPCLASSID=f.FTOPCLASSID left join T_ORG_ORGANIZATIONS_L g on a.FORGID=g.FORGID and g.FLOCALEID={0} left join T_BD_ACCOUNTBOOK_L h on a.FACCTBOOKID =h.FBOOKID and h.FLOCALEID={0}  where c.FLOCALEID={0} and e.FLOCALEID={0} and f.FLOCALEID={0}", ctx.CurrentThread.CurrentCulture.LCID);
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }
        /// <summary>
        /// 取系统参数
        /// </summary>
        /// <returns></returns>
        public DynamicObjectCollection GetSysParam(string fid)
        {
            var ctx = this.KDContext.Session.AppContext;
            // The same key columns as GetSysParamList for one parameter row, without any joined
            // names.
            var strSQL = string.Format(@"select a.FID,a.FORGID,a.FACCTBOOKID,a.FPARAMETEROBJID,a.FACCTPOLICYID from T_BAS_SYSPARAMETER a where a.FID='{0}'", EscapeSqlValue(fid));
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL);
        }

        public string GetMobileConsleGroup(string consoleId)
        { 
            var ctx = this.KDContext.Session.AppContext;
            var strSQL = string.Format(@"select a.FFUNCGROUPID from T_BAS_MOBILECONSOLE a where a.fid='{0}'", EscapeSqlValue(consoleId));
            // FirstOrDefault gives null when no console row matches, which is mapped to "" rather
            // than null.
            var obj = DBServiceHelper.ExecuteDynamicObject(ctx, strSQL).FirstOrDefault( );
            if (obj == null)
            {
                return "";
            }
            return obj["FFUNCGROUPID"].ToString();
        }

        public DynamicObjectCollection GetConvertPath(string fid)
        {
            Context ctx = KDContext.Session.AppContext;
            string strSQL = string.Format("select FSOURCEFORMID,FTARGETFORMID from  T_META_CONVERTRULE where FID='{0}'", EscapeSqlValue(fid));
            // The id is escaped into the statement text, so the overload gets an empty parameter
            // array and null for its two optional arguments.
            return DBServiceHelper.ExecuteDynamicObject(ctx, strSQL, null, null, CommandType.Text, new SqlParam[0]);
        }

        /// <summary>
        /// Returns all descendant form ids, excluding fid itself: direct children first, then each
        /// child's subtree appended in turn. If A has children B and C and B has child D, the
        /// result is [B, C, D].
        /// </summary>
        public List<string> GetInhertFormID(string fid)
        {
            Context context = this.KDContext.Session.AppContext;
            List<string> ids = new List<string>();
            GetInhert(context, ids, fid);
            return ids;
        }

        private void GetInhert(Context ctx, List<string> ids, string baseId)
        {
            // One query per visited id; recursion ends at forms that no row names as
            // fbaseobjectid.
            string strSQL = string.Format("select FID from  T_META_OBJECTTYPE  where fbaseobjectid='{0}'", EscapeSqlValue(baseId));
            DynamicObjectCollection rows = DBServiceHelper.ExecuteDynamicObject(ctx, strSQL, null, null, CommandType.Text, new SqlParam[0]);
            // Children are added before any recursion, so a whole level precedes the subtrees
            // below it.
            ids.AddRange(rows.Select(c => c["FID"].ToString()));
            if (rows.Count() > 0)
            {
                foreach (DynamicObject row in rows)
                {
                    GetInhert(ctx, ids, row["FID"].ToString());
                }
            }
        }

        public void UpdateSubSystemId(string fid,string sysId)
        {
            var ctx = this.KDContext.Session.AppContext;
            // Reassigns the form's subsystem id; a form id with no matching row changes nothing.
            var strSQL = string.Format(@"update T_META_OBJECTTYPE set FSUBSYSID='{0}'  where fid='{1}'", EscapeSqlValue(sysId), EscapeSqlValue(fid));
            DBServiceHelper.Execute(ctx, strSQL);
        }
    }
}
