// Stand-in for the host platform: its static data-centre helper (Kingdee.BOS.ServiceHelper.DataCenterService).
// The management centre is the database named by the setting ManagementDBId; its T_BAS_DATACENTER lists
// the data centres. Scripts (SQL, XML data, metadata) run on the data centre's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.ServiceHelper
{
    public static class DataCenterService
    {
        public static Context GetManagementDataCenterContext(string serverUrl)
        {
            return new Context { DBId = KDConfiguration.GetValue("ManagementDBId") };
        }

        /// <summary>The context of a data centre that the management centre lists, or null.</summary>
        public static Context GetDataCenterContextByID(string dataCenterId)
        {
            DataTable rows = HostDb.Query(GetManagementDataCenterContext(""), "SELECT FID, FDBTYPE FROM T_BAS_DATACENTER WHERE FID=@id",
                new[] { new SqlParam("@id", KDDbType.String, dataCenterId) });
            return rows.Rows.Count == 0 ? null : new Context { DBId = Convert.ToString(rows.Rows[0]["FID"]), DatabaseType = (DatabaseType)Convert.ToInt32(rows.Rows[0]["FDBTYPE"]) };
        }

        public static bool IsDeployAsPublicCloud(Context ctx)
        {
            return string.Equals(KDConfiguration.GetValue("IsPublicCloud"), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Runs an SQL script from the IDE, once its assertion (a query, when given) yields a value other than 0.</summary>
        public static bool ParseAndRunSqlScriptIDE(Context ctx, string strSQLScriptName, string strAssertion, bool bDialect, bool bExecuteBatch, string scriptContent, out string strFaultMessage)
        {
            return Run(out strFaultMessage, () => RunSql(ctx, strAssertion, bExecuteBatch, scriptContent));
        }

        public static bool ParseAndRunSQLDataScript(Context ctx, string strSQLScriptName, string strSQLScriptFullPath, string strAssertion, bool bDialect, bool bExecuteBatch, out string strFaultMessage)
        {
            return Run(out strFaultMessage, () => RunSql(ctx, strAssertion, bExecuteBatch, File.ReadAllText(strSQLScriptFullPath)));
        }

        public static bool ParseAndRunXMLDataScript(Context ctx, string strXMLScriptName, string strXMLScriptFullPath, out string strFaultMessage)
        {
            return Run(out strFaultMessage, () => RunXml(ctx, File.ReadAllText(strXMLScriptFullPath)));
        }

        public static bool DoParseAndRunMetaDataScript(Context ctx, string strExtension, string metaFileFullName, out string strFaultMessage)
        {
            return DoParseAndRunScript(ctx, strExtension, File.ReadAllText(metaFileFullName), out strFaultMessage, fileName: Path.GetFileName(metaFileFullName));
        }

        /// <summary>Runs a script by its extension: .sql is SQL, .xml is XML data, anything else is metadata named after the file.</summary>
        public static bool DoParseAndRunScript(Context ctx, string strExtension, string scriptContent, out string strFaultMessage, string packageId = null, string fileName = null)
        {
            string extension = (strExtension ?? "").TrimStart('.').ToLowerInvariant();
            return Run(out strFaultMessage, () =>
            {
                if (extension == "sql") RunSql(ctx, null, true, scriptContent);
                else if (extension == "xml") RunXml(ctx, scriptContent);
                else SaveMetadata(ctx, Path.GetFileNameWithoutExtension(fileName), scriptContent);
            });
        }

        /// <summary>Creates each object's tables, or adds their missing columns: an element with a TableName is a table, and the elements under it with a FieldName are its columns.</summary>
        public static bool AlterTableByMetas(Context ctx, List<string> objsIds)
        {
            foreach (string id in objsIds)
            {
                DataTable xml = HostDb.Query(ctx, "SELECT FKERNELXML FROM T_META_OBJECTTYPE WHERE FID=@id", new[] { new SqlParam("@id", KDDbType.String, id) });
                if (xml.Rows.Count == 0 || xml.Rows[0].IsNull(0)) return false;
                foreach (XElement table in XElement.Parse(Convert.ToString(xml.Rows[0][0])).DescendantsAndSelf().Where(e => e.Attribute("TableName") != null))
                {
                    string name = table.Attribute("TableName").Value;
                    List<string> fields = table.Descendants().Where(e => e.Attribute("FieldName") != null
                            && e.Ancestors().First(a => a.Attribute("TableName") != null) == table)
                        .Select(e => e.Attribute("FieldName").Value).ToList();
                    if (!DBServiceHelper.IsExistTable(ctx, name))
                    {
                        HostDb.Execute(ctx, string.Format("CREATE TABLE {0} ({1})", name, string.Join(",", fields)));
                        continue;
                    }
                    var existing = HostDb.Query(ctx, "PRAGMA table_info(" + name + ")").Rows.Cast<DataRow>().Select(r => Convert.ToString(r["name"]));
                    foreach (string field in fields.Where(f => !existing.Contains(f, StringComparer.OrdinalIgnoreCase)))
                    {
                        HostDb.Execute(ctx, string.Format("ALTER TABLE {0} ADD COLUMN {1}", name, field));
                    }
                }
            }
            return true;
        }

        private static bool Run(out string strFaultMessage, Action script)
        {
            try
            {
                script();
                strFaultMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                strFaultMessage = ex.Message;
                return false;
            }
        }

        /// <summary>Runs the batches (split at GO lines) in one transaction, or each in its own.</summary>
        private static void RunSql(Context ctx, string assertion, bool executeBatch, string script)
        {
            if (!string.IsNullOrWhiteSpace(assertion))
            {
                DataTable check = HostDb.Query(ctx, assertion);
                if (check.Rows.Count == 0 || new[] { "", "0" }.Contains(Convert.ToString(check.Rows[0][0])))
                {
                    throw new InvalidOperationException("The assertion does not hold: " + assertion);
                }
            }
            using (SqliteConnection connection = HostDb.Open(ctx))
            {
                SqliteTransaction transaction = executeBatch ? connection.BeginTransaction() : null;
                foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => !string.IsNullOrWhiteSpace(b)))
                {
                    HostDb.Command(connection, batch, null).ExecuteNonQuery();
                }
                if (transaction != null) transaction.Commit();
            }
        }

        /// <summary>Inserts the rows of an XML data script (a DataSet's XML) into the tables they are named after.</summary>
        private static void RunXml(Context ctx, string xml)
        {
            var data = new DataSet();
            data.ReadXml(new StringReader(xml));
            using (SqliteConnection connection = HostDb.Open(ctx))
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                foreach (DataTable table in data.Tables)
                {
                    List<DataColumn> columns = table.Columns.Cast<DataColumn>().ToList();
                    string insert = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table.TableName,
                        string.Join(",", columns.Select(c => c.ColumnName)), string.Join(",", columns.Select(c => "@" + c.ColumnName)));
                    foreach (DataRow row in table.Rows)
                    {
                        HostDb.Command(connection, insert, columns.Select(c => new SqlParam("@" + c.ColumnName, KDDbType.String, row[c]))).ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        private static void SaveMetadata(Context ctx, string id, string xml)
        {
            var values = new[] { new SqlParam("@id", KDDbType.String, id), new SqlParam("@xml", KDDbType.String, xml) };
            if (HostDb.Execute(ctx, "UPDATE T_META_OBJECTTYPE SET FKERNELXML=@xml WHERE FID=@id", values) == 0)
            {
                HostDb.Execute(ctx, "INSERT INTO T_META_OBJECTTYPE (FID, FKERNELXML) VALUES (@id, @xml)", values);
            }
        }
    }
}
