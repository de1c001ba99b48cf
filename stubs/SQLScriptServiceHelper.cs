// Stand-in for the host platform: SQLScriptServiceHelper, the developer tools' scripts (insert and update
// scripts, XML data, business-object metadata, check-out locks, menu scripts, stored procedures),
// computed from the data centre's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace Kingdee.BOS.ServiceHelper
{
    public static class SQLScriptServiceHelper
    {
        /// <summary>One INSERT statement a row of the table that the filter picks, keyed by the table's name.</summary>
        public static Dictionary<string, string> GenInsertSQLScript(Context ctx, string dbType, string strTableName, string strWhere, string strOrder, string strDesc, string strFieldList, Dictionary<string, string> dctNoOutFields)
        {
            List<DataColumn> columns;
            DataTable data = Select(ctx, strTableName, strWhere, strOrder, strDesc, strFieldList, dctNoOutFields, out columns);
            return new Dictionary<string, string> { { strTableName, InsertScript(strTableName, data, columns) } };
        }

        /// <summary>The insert script of the rows whose column holds the value.</summary>
        internal static string InsertScript(Context ctx, string table, string column, string value)
        {
            DataTable data = HostDb.Query(ctx, "SELECT * FROM " + table + " WHERE " + column + "=@value", new[] { new SqlParam("@value", KDDbType.String, value) });
            return InsertScript(table, data, data.Columns.Cast<DataColumn>().ToList());
        }

        private static string InsertScript(string table, DataTable data, List<DataColumn> columns)
        {
            var script = new StringBuilder();
            foreach (DataRow row in data.Rows)
            {
                script.AppendFormat("INSERT INTO {0} ({1}) VALUES ({2});", table, string.Join(",", columns.Select(c => c.ColumnName)),
                    string.Join(",", columns.Select(c => HostDb.Literal(row[c])))).AppendLine();
            }
            return script.ToString();
        }

        /// <summary>One UPDATE statement a row, keyed on the first column that is selected.</summary>
        public static Dictionary<string, string> GenUpdateSQLScript(Context ctx, string dbType, string strTableName, string strWhere, string strOrder, string strDesc, string strFieldList, Dictionary<string, string> dctNoOutFields)
        {
            var script = new StringBuilder();
            List<DataColumn> columns;
            foreach (DataRow row in Select(ctx, strTableName, strWhere, strOrder, strDesc, strFieldList, dctNoOutFields, out columns).Rows)
            {
                script.AppendFormat("UPDATE {0} SET {1} WHERE {2}={3};", strTableName,
                    string.Join(",", columns.Skip(1).Select(c => c.ColumnName + "=" + HostDb.Literal(row[c]))),
                    columns[0].ColumnName, HostDb.Literal(row[columns[0]])).AppendLine();
            }
            return new Dictionary<string, string> { { strTableName, script.ToString() } };
        }

        private static DataTable Select(Context ctx, string table, string where, string order, string desc, string fieldList, Dictionary<string, string> noOutFields, out List<DataColumn> columns)
        {
            string sql = string.Format("SELECT {0} FROM {1}", string.IsNullOrWhiteSpace(fieldList) ? "*" : fieldList, table);
            if (!string.IsNullOrWhiteSpace(where)) sql += " WHERE " + where;
            if (!string.IsNullOrWhiteSpace(order)) sql += " ORDER BY " + order + " " + desc;
            DataTable data = HostDb.Query(ctx, sql);
            columns = data.Columns.Cast<DataColumn>()
                .Where(c => noOutFields == null || !noOutFields.Keys.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase)).ToList();
            return data;
        }

        /// <summary>The rows of a table as an XML data script (a DataSet's XML); param is the filter.</summary>
        public static string GetBusinessDataXMLScript(Context ctx, string type, object param)
        {
            string where = Convert.ToString(param);
            DataSet data = HostDb.QuerySet(ctx, "SELECT * FROM " + type + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where));
            data.DataSetName = "Data";
            data.Tables[0].TableName = type;
            return data.GetXml();
        }

        /// <summary>A business object's metadata row, and its name in each locale asked for (FNAME_lcid).</summary>
        public static Dictionary<string, string> GetBusinessObjectMetaData(Context ctx, string strBusinessObjectID, int[] localeIDs)
        {
            var result = new Dictionary<string, string>();
            var id = new[] { new SqlParam("@id", KDDbType.String, strBusinessObjectID) };
            foreach (DataRow row in HostDb.Query(ctx, "SELECT * FROM T_META_OBJECTTYPE WHERE FID=@id", id).Rows)
            {
                foreach (DataColumn column in row.Table.Columns)
                {
                    result[column.ColumnName] = Convert.ToString(row[column]);
                }
            }
            foreach (int lcid in localeIDs ?? new int[0])
            {
                DataTable names = HostDb.Query(ctx, "SELECT FNAME FROM T_META_OBJECTTYPE_L WHERE FID=@id AND FLOCALEID=@lcid",
                    id.Concat(new[] { new SqlParam("@lcid", KDDbType.String, lcid) }));
                if (names.Rows.Count > 0) result["FNAME_" + lcid] = Convert.ToString(names.Rows[0][0]);
            }
            return result;
        }

        /// <summary>Takes the object's lock for the user; Success is false, with the holder, when another user holds it.</summary>
        public static Dictionary<string, object> CheckOutBusinessObject(Context ctx, string strBusinessObjectID, string strUser)
        {
            string holder = Holder(ctx, strBusinessObjectID, null);
            if (holder == null)
            {
                HostDb.Execute(ctx, "INSERT INTO T_META_CHECKOUT (FOBJECTID, FSUBSYSID, FUSERNAME) SELECT @id, (SELECT FSUBSYSID FROM T_META_OBJECTTYPE WHERE FID=@id), @user",
                    new[] { new SqlParam("@id", KDDbType.String, strBusinessObjectID), new SqlParam("@user", KDDbType.String, strUser) });
                holder = strUser;
            }
            return new Dictionary<string, object> { { "Success", holder == strUser }, { "User", holder } };
        }

        public static void CheckInBusinessObject(Context ctx, string strBusinessObjectID)
        {
            HostDb.Execute(ctx, "DELETE FROM T_META_CHECKOUT WHERE FOBJECTID=@id", new[] { new SqlParam("@id", KDDbType.String, strBusinessObjectID) });
        }

        /// <summary>0: not checked out; 1: checked out by the user; 2: by another user.</summary>
        public static int IsBusinessObjectCheckedOut(Context ctx, string strSubSysID, string strBusinessObjectID, string strCurrentUser)
        {
            string holder = Holder(ctx, strBusinessObjectID, strSubSysID);
            return holder == null ? 0 : holder == strCurrentUser ? 1 : 2;
        }

        /// <summary>Every checked-out object of the subsystem (all when it is blank), with its state for the user.</summary>
        public static Dictionary<string, int> GetAllCheckedOutBusinessObjects(Context ctx, string strSubSysID, string strUser)
        {
            return HostDb.Query(ctx, "SELECT FOBJECTID, FUSERNAME FROM T_META_CHECKOUT WHERE @sub IS NULL OR @sub='' OR FSUBSYSID=@sub",
                    new[] { new SqlParam("@sub", KDDbType.String, strSubSysID) }).Rows.Cast<DataRow>()
                .ToDictionary(r => Convert.ToString(r[0]), r => Convert.ToString(r[1]) == strUser ? 1 : 2);
        }

        private static string Holder(Context ctx, string objectId, string subSysId)
        {
            DataTable rows = HostDb.Query(ctx, "SELECT FUSERNAME FROM T_META_CHECKOUT WHERE FOBJECTID=@id AND (@sub IS NULL OR @sub='' OR FSUBSYSID=@sub)",
                new[] { new SqlParam("@id", KDDbType.String, objectId), new SqlParam("@sub", KDDbType.String, subSysId) });
            return rows.Rows.Count == 0 ? null : Convert.ToString(rows.Rows[0][0]);
        }

        /// <summary>Whether the management centre keeps the metadata of the data centre.</summary>
        public static bool IsEnableMetaDataManagement(Context managementContext, int dbId)
        {
            DataTable rows = HostDb.Query(managementContext, "SELECT FMETADATAMANAGE FROM T_BAS_DATACENTER WHERE FID=@id",
                new[] { new SqlParam("@id", KDDbType.String, dbId.ToString()) });
            return rows.Rows.Count > 0 && Convert.ToString(rows.Rows[0][0]) == "1";
        }

        /// <summary>The insert script of each object's function-console (menu) entries, keyed by the object's id.</summary>
        public static Dictionary<string, string> CreateMenuScriptByBO(Context ctx, string[] objsIds)
        {
            var result = new Dictionary<string, string>();
            foreach (string id in objsIds)
            {
                DataTable names = HostDb.Query(ctx, "SELECT * FROM T_META_CONSOLEDETAIL_L WHERE FDETAILFUNCID IN (SELECT FDETAILFUNCID FROM T_META_CONSOLEDETAIL WHERE FOBJECTID=@id)",
                    new[] { new SqlParam("@id", KDDbType.String, id) });
                result[id] = InsertScript(ctx, "T_META_CONSOLEDETAIL", "FOBJECTID", id) + InsertScript("T_META_CONSOLEDETAIL_L", names, names.Columns.Cast<DataColumn>().ToList());
            }
            return result;
        }

        /// <summary>Runs a stored procedure: the stand-in keeps each one's body (SQL) in T_BAS_STOREDPROC.</summary>
        public static DataTable GetDataFromStoredProc(Context ctx, DatabaseType dbType, string storedProcStr, List<SqlParam> paramList)
        {
            string name = storedProcStr.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .SkipWhile(w => w.Equals("EXEC", StringComparison.OrdinalIgnoreCase) || w.Equals("EXECUTE", StringComparison.OrdinalIgnoreCase)).First();
            DataTable body = HostDb.Query(ctx, "SELECT FBODY FROM T_BAS_STOREDPROC WHERE FNAME=@name", new[] { new SqlParam("@name", KDDbType.String, name) });
            if (body.Rows.Count == 0)
            {
                throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", name));
            }
            return HostDb.Query(ctx, Convert.ToString(body.Rows[0][0]), paramList);
        }
    }
}
