/*
 * Exposes remote entry points for generating insert and update SQL scripts, running raw SQL and
 * stored procedures, checking business objects in and out, and parsing and running script files.
 * Each call is forwarded to a helper with the session's application context. Raw SQL and
 * stored-procedure text is URL-decoded first and then passed to CheckRemoteValidSql, which on a
 * public-cloud deployment logs the text and throws when the validator rejects it. The
 * script-running methods call the data center service, which returns a fault message through an
 * out parameter, and pack the result under RESULT and the message under FAULTMESSAGE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ServiceFacade.ServicesStub.Metadata
{
    using DataCenterService = Kingdee.BOS.ServiceHelper.DataCenterService;

    public class SQLScriptService : KDBaseService
    {
        public SQLScriptService(KDServiceContext context) : base(context)
        {
        }

        /// <summary>
        /// Only the first filter entry supplies the WHERE text, and any later entries are ignored.
        /// A null or empty filter passes an empty string; the other arguments go to the
        /// insert-script helper unchanged.
        /// </summary>
        public Dictionary<string, string> GenInsertSQLScript(string dbType, string strTableName, OQLFilter oFilter, string strOder, string strDesc, string strFieldList, Dictionary<string, string> dctNoOutFields)
        {
            string strWhere = "";
            if (oFilter != null && oFilter.Count > 0)
            {
                strWhere = oFilter[0].FilterString;
            }

            return SQLScriptServiceHelper.GenInsertSQLScript(this.KDContext.Session.AppContext, dbType, strTableName, strWhere, strOder, strDesc, strFieldList, dctNoOutFields);
        }

        /// <summary>
        /// Handles the filter the same way as GenInsertSQLScript: only the first entry's
        /// FilterString is used, otherwise an empty string.
        /// </summary>
        public Dictionary<string, string> GenUpdateSQLScript(string dbType, string strTableName, OQLFilter oFilter, string strOder, string strDesc, string strFieldList, Dictionary<string, string> dctNoOutFields)
        {
            string strWhere = "";
            if (oFilter != null && oFilter.Count > 0)
            {
                strWhere = oFilter[0].FilterString;
            }

            return SQLScriptServiceHelper.GenUpdateSQLScript(this.KDContext.Session.AppContext, dbType, strTableName, strWhere, strOder, strDesc, strFieldList, dctNoOutFields);
        }

        public int Execute(string strSQL, List<SqlParam> paramList)
        {
            // Decoding happens before validation, so the check sees exactly the text that will
            // run. UrlDecode turns '+' into a space, so "x=1+1" runs as "x=1 1" unless the caller
            // encodes the plus sign.
            strSQL = HttpUtility.UrlDecode(strSQL);
            // Throws before the database is reached if the public-cloud check fails; on other
            // deployments this returns without doing anything.
            CheckRemoteValidSql(strSQL);
            // Binds paramList to the decoded statement and returns the helper's integer result
            // unchanged.
            return DBServiceHelper.Execute(this.KDContext.Session.AppContext, strSQL, paramList);
        }

        /// <summary>
        /// Uses the same decode-then-check order as Execute, but takes no parameter list, so any
        /// values must be written into the SQL text itself.
        /// </summary>
        public DataSet ExecuteDataSet(string strSQL)
        {
            strSQL = HttpUtility.UrlDecode(strSQL);
            CheckRemoteValidSql(strSQL);
            return DBServiceHelper.ExecuteDataSet(this.KDContext.Session.AppContext, strSQL);
        }

        public Dictionary<string, object> CheckOutBusinessObject(string strBusinessObjectID, string strUser)
        {
            return SQLScriptServiceHelper.CheckOutBusinessObject(this.KDContext.Session.AppContext, strBusinessObjectID, strUser);
        }

        public string GetBusinessDataXMLScript(string type, object param)
        {
            return SQLScriptServiceHelper.GetBusinessDataXMLScript(this.KDContext.Session.AppContext, type, param);
        }


        /// <summary>
        /// Because localeIDs is a params array, a caller that passes no locales hands the helper an
        /// empty array rather than null.
        /// </summary>
        public Dictionary<string, string> GetBusinessObjectMetaData(string strBusinessObjectID, params int[] localeIDs)
        {
            return SQLScriptServiceHelper.GetBusinessObjectMetaData(this.KDContext.Session.AppContext, strBusinessObjectID, localeIDs);
        }

        public Dictionary<string, string> GetBusinessObjectMetaDataByDC(string dataCenterID, string strBusinessObjectID, params int[] localeIDs)
        {
            // The metadata comes from the data center named by dataCenterID, not from the caller's
            // session, so the context is built from that id.
            Context ctx = DataCenterService.GetDataCenterContextByID(dataCenterID);
            return SQLScriptServiceHelper.GetBusinessObjectMetaData(ctx, strBusinessObjectID, localeIDs);
        }


        public void CheckInBusinessObject(string strBusinessObjectID)
        {
            SQLScriptServiceHelper.CheckInBusinessObject(this.KDContext.Session.AppContext, strBusinessObjectID);
        }

        public Dictionary<string, int> GetAllCheckedOutBusinessObjects(string strSubSysID, string strUser)
        {
            return SQLScriptServiceHelper.GetAllCheckedOutBusinessObjects(this.KDContext.Session.AppContext, strSubSysID, strUser);
        }

        public int IsBusinessObjectCheckedOut(string strSubSysID, string strBusinessObjectID, string strCurrentUser)
        {
            return SQLScriptServiceHelper.IsBusinessObjectCheckedOut(this.KDContext.Session.AppContext, strSubSysID, strBusinessObjectID, strCurrentUser);
        }

        /// <summary>
        /// Wraps the data center call so a remote caller gets the result and the out-parameter
        /// fault message in one dictionary. Both keys are set whenever the call returns, even if
        /// the message is null.
        /// </summary>
        public Dictionary<string, object> ParseAndRunSqlScriptIDE(string strSQLScriptName, string strAssertion, bool bDialect, bool bExecuteBatch, string scriptContent)
        {
            Dictionary<string, object> returnData = new Dictionary<string, object>();

            string strFaultMessage;
            returnData["RESULT"] = DataCenterService.ParseAndRunSqlScriptIDE(this.KDContext.Session.AppContext
                , strSQLScriptName, strAssertion, bDialect, bExecuteBatch, scriptContent, out strFaultMessage);

            returnData["FAULTMESSAGE"] = strFaultMessage;
            return returnData;
        }

        public bool IsEnableMetaDataManagement()
        {
            // The flag is read from the management data center context, keyed by the session
            // database's id.
            Context managementContext = DataCenterService.GetManagementDataCenterContext("");
            // Convert.ToInt32 turns a null DBId into 0 and throws for text that is not a whole
            // number within Int32 range, such as "3000000000".
            int iDbid = System.Convert.ToInt32(this.KDContext.Session.AppContext.DBId);
            return SQLScriptServiceHelper.IsEnableMetaDataManagement(managementContext, iDbid);
        }

        /// <summary>
        /// Runs a metadata script file located by its full name and returns the same RESULT and
        /// FAULTMESSAGE pair as the other script methods.
        /// </summary>
        public Dictionary<string, object> DoParseAndRunMetaDataScript(string strExtension, string metaFileFullName)
        {
            Dictionary<string, object> returnData = new Dictionary<string, object>();

            string strFaultMessage;
            returnData["RESULT"] = DataCenterService.DoParseAndRunMetaDataScript(this.KDContext.Session.AppContext
                , strExtension, metaFileFullName, out strFaultMessage);

            returnData["FAULTMESSAGE"] = strFaultMessage;
            return returnData;
        }

        /// <summary>
        /// fileName is passed as a named argument, so the helper's other optional arguments keep
        /// their defaults. DoParseAndRunScriptByPackageId makes the same call with packageId added.
        /// </summary>
        public Dictionary<string, object> DoParseAndRunScript(string strExtension, string scriptContent, string fileName)
        {
            Dictionary<string, object> returnData = new Dictionary<string, object>();

            string strFaultMessage;
            returnData["RESULT"] = DataCenterService.DoParseAndRunScript(this.KDContext.Session.AppContext
                , strExtension, scriptContent, out strFaultMessage, fileName: fileName);

            returnData["FAULTMESSAGE"] = strFaultMessage;
            return returnData;
        }

        /// <summary>
        /// Identical to DoParseAndRunScript except that packageId is also passed to the helper.
        /// </summary>
        public Dictionary<string, object> DoParseAndRunScriptByPackageId(string strExtension, string scriptContent, string packageId, string fileName)
        {
            Dictionary<string, object> returnData = new Dictionary<string, object>();

            string strFaultMessage;
            returnData["RESULT"] = DataCenterService.DoParseAndRunScript(this.KDContext.Session.AppContext
                , strExtension, scriptContent, out strFaultMessage, packageId: packageId, fileName: fileName);

            returnData["FAULTMESSAGE"] = strFaultMessage;
            return returnData;
        }

        /// <summary>
        /// Runs a SQL data script read from a file path instead of from inline content. bDialect
        /// and bExecuteBatch are forwarded unchanged.
        /// </summary>
        public Dictionary<string, object> ParseAndRunSQLDataScript(string strSQLScriptName, string strSQLScriptFullPath, string strAssertion, bool bDialect, bool bExecuteBatch)
        {
            Dictionary<string, object> returnData = new Dictionary<string, object>();

            string strFaultMessage;
            returnData["RESULT"] = DataCenterService.ParseAndRunSQLDataScript(this.KDContext.Session.AppContext
                , strSQLScriptName, strSQLScriptFullPath, strAssertion, bDialect, bExecuteBatch, out strFaultMessage);

            returnData["FAULTMESSAGE"] = strFaultMessage;
            return returnData;
        }

        /// <summary>
        /// Runs an XML data script read from a file path and returns the RESULT and FAULTMESSAGE
        /// pair.
        /// </summary>
        public Dictionary<string, object> ParseAndRunXMLDataScript(string strXMLScriptName, string strXMLScriptFullPath)
        {
            Dictionary<string, object> returnData = new Dictionary<string, object>();

            string strFaultMessage;
            returnData["RESULT"] = DataCenterService.ParseAndRunXMLDataScript(this.KDContext.Session.AppContext
                , strXMLScriptName, strXMLScriptFullPath, out strFaultMessage);

            returnData["FAULTMESSAGE"] = strFaultMessage;
            return returnData;
        }

        /// <summary>
        /// Uses the ctx supplied by the caller rather than the session context. A null objsIds
        /// throws NullReferenceException at ToArray.
        /// </summary>
        public Dictionary<string, string> CreateMenuScriptByBO(Context ctx, List<string> objsIds)
        {
            return SQLScriptServiceHelper.CreateMenuScriptByBO(ctx, objsIds.ToArray());
        }

        public DataTable GetDataFromStoredProc(DatabaseType dbType, string storedProcStr, List<SqlParam> paramList)
        {
            // The procedure text gets the same decode and check as Execute, and the decoded copy,
            // not the original argument, is what the helper runs.
            var decodeStoredProcStr = HttpUtility.UrlDecode(storedProcStr);
            CheckRemoteValidSql(decodeStoredProcStr);
            return SQLScriptServiceHelper.GetDataFromStoredProc(this.KDContext.Session.AppContext, dbType, decodeStoredProcStr, paramList);
        }
        public bool AlterTableByMetas(List<string> objsIds)
        {
            return DataCenterService.AlterTableByMetas(this.KDContext.Session.AppContext, objsIds);
        }
        /// <summary>
        /// Checks free-text SQL sent by remote callers, but only on a public-cloud deployment;
        /// elsewhere it returns without logging or validating. Logging comes before validation, so
        /// a rejected statement is still recorded.
        /// </summary>
        private void CheckRemoteValidSql(string strSQL)
        {
            if (DataCenterService.IsDeployAsPublicCloud(null))
            {
                // The log description is the statement cut to at most 1300 characters, so a
                // 2000-character statement keeps its first 1300. An empty statement is logged as a
                // single space.
                var logObject = new LogObject()
                {
                    OperateName = "SQLScriptService",
                    Description = GetMaxLengthString(GetNotNullValue(strSQL),1300),
                    SubSystemId = "SQLScript"
                };
                LogServiceHelper.WriteLog(this.KDContext.Session.AppContext, logObject);

                // The thrown Exception stops Execute, ExecuteDataSet and GetDataFromStoredProc
                // before they call the database.
                var result = StringUtils.CheckSqlValidate(strSQL);
                if (!result) throw new Exception("The SQL statement contains illegal characters");
            }
        }

        /// <summary>
        /// Replaces an empty value with a single space so the log description is never empty;
        /// StringUtils.IsEmpty decides what counts as empty.
        /// </summary>
        private string GetNotNullValue(string value)
        {
            if(StringUtils.IsEmpty(value))
            {
                return " ";
            }
            return value;
        }

        /// <summary>
        /// Returns null or empty input as is and cuts longer text to iMaxLength characters. With a
        /// limit of 1300, a 1301-character string loses its last character.
        /// </summary>
        private string GetMaxLengthString(string value,int iMaxLength)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            if(value.Length>iMaxLength)
            {
                return value.Substring(0, iMaxLength);
            }

            return value;
        }
    }
}
