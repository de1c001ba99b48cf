// Stand-in for the host platform: its static data-centre helper (Kingdee.BOS.ServiceHelper.DataCenterService).
// The management centre is the database named by the setting ManagementDBId; its T_BAS_DATACENTER lists
// the data centres, with their versions and product info. A data centre's own database holds its
// organisations, languages and product info. Scripts (SQL, XML data, metadata) run on the data centre's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Kingdee.BOS.Core.DataCenter;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.ServiceFacade.KDServiceEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.VersionInfor;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.ServiceHelper
{
    public static class DataCenterService
    {
        public static Context GetManagementDataCenterContext(string serverUrl)
        {
            return new Context { DBId = KDConfiguration.GetValue("ManagementDBId") };
        }

        public static Context GetMultiLanguageDataCenterContext()
        {
            return new Context { DBId = KDConfiguration.GetValue("MultiLanguageDBId") };
        }

        /// <summary>The context of a data centre that the management centre lists, or null.</summary>
        public static Context GetDataCenterContextByID(string dataCenterId)
        {
            return DataCenters("FID=@value", dataCenterId).Select(ToContext).FirstOrDefault();
        }

        public static Context GetDataCenterContextByNum(string number)
        {
            return DataCenters("FNUMBER=@value", number).Select(ToContext).FirstOrDefault();
        }

        /// <summary>The enabled data centres of a category, of the tenant when one is given.</summary>
        public static List<DataCenterInfo.DataCenter> GetDataCentersFromMC(string serverUrl, Context.DataBaseCategory curDBCategory, string tenantId = null)
        {
            return GetDataCenters(new DCListParam(curDBCategory, tenantId, null, null));
        }

        public static List<DataCenterInfo.DataCenter> GetDataCentersFromMCByParam(DCListParam param)
        {
            return GetDataCenters(param);
        }

        /// <summary>The enabled data centres for mobile clients (FMOBILEENABLED) of the site host.</summary>
        public static List<DataCenterInfo.DataCenter> GetMobileDataCenterList(string host)
        {
            return GetDataCenters(new DCListParam(Context.DataBaseCategory.Normal, null, null, host), "FMOBILEENABLED");
        }

        /// <summary>The enabled data centres that the parameter picks; a data centre bound to no host serves every host.</summary>
        internal static List<DataCenterInfo.DataCenter> GetDataCenters(DCListParam param, string flag = null)
        {
            string where = "FENABLED=1 AND FCATEGORY=@value AND (@tenant IS NULL OR FTENANTID=@tenant) AND (@id IS NULL OR FID=@id)"
                + (param.Host == null ? "" : param.OnlyThisHost ? " AND FHOST=@host" : " AND (FHOST IS NULL OR FHOST=@host)")
                + (flag == null ? "" : " AND " + flag + "=1");
            return DataCenters(where, param.Category.ToString(), new SqlParam("@tenant", KDDbType.String, param.TenantId),
                    new SqlParam("@id", KDDbType.String, param.DataCenterId), new SqlParam("@host", KDDbType.String, param.Host))
                .Select(r => new DataCenterInfo.DataCenter { Id = Convert.ToString(r["FID"]), Number = Convert.ToString(r["FNUMBER"]), Name = Convert.ToString(r["FNAME"]) }).ToList();
        }

        private static IEnumerable<DataRow> DataCenters(string where, string value, params SqlParam[] more)
        {
            return HostDb.Query(GetManagementDataCenterContext(""), "SELECT * FROM T_BAS_DATACENTER WHERE " + where + " ORDER BY FNUMBER",
                more.Concat(new[] { new SqlParam("@value", KDDbType.String, value) })).Rows.Cast<DataRow>();
        }

        private static Context ToContext(DataRow row)
        {
            return new Context { DBId = Convert.ToString(row["FID"]), DatabaseType = (DatabaseType)Convert.ToInt32(row["FDBTYPE"]) };
        }

        /// <summary>The data centre's version, as the management centre keeps it.</summary>
        public static string GetDataCenterVersion(Context ctx)
        {
            return DataCenters("FID=@value", ctx.DBId).Select(r => Convert.ToString(r["FVERSION"])).FirstOrDefault();
        }

        public static DCVersionInfo GetDataCenterVersionInfo(string dcId)
        {
            return DataCenters("FID=@value", dcId).Select(r => new DCVersionInfo
            {
                Id = dcId,
                Version = Convert.ToString(r["FVERSION"]),
                PublishedVersion = VersionBase.GetKingdeeBOSDllVer()
            }).FirstOrDefault();
        }

        /// <summary>A data centre that can be upgraded, or null when the management centre does not list it.</summary>
        public static BusinessDataCenterInfo GetBusinessDataCenterInfo(string dataCenterId)
        {
            return DataCenters("FID=@value", dataCenterId).Select(r => new BusinessDataCenterInfo { Id = dataCenterId }).FirstOrDefault();
        }

        /// <summary>Brings the data centre to the published version of the platform.</summary>
        public static ResultInfo UpgradeDataCenter(IUpgradeDataCenter dataCenter)
        {
            if (dataCenter == null)
            {
                return new ResultInfo("The data centre does not exist.", false);
            }
            string version = VersionBase.GetKingdeeBOSDllVer();
            HostDb.Execute(GetManagementDataCenterContext(""), "UPDATE T_BAS_DATACENTER SET FVERSION=@version WHERE FID=@id",
                new[] { new SqlParam("@version", KDDbType.String, version), new SqlParam("@id", KDDbType.String, dataCenter.Id) });
            return new ResultInfo("Upgraded to " + version, true);
        }

        /// <summary>The data centre's own product info (T_BAS_PRODUCTINFO of its database).</summary>
        public static Core.DataCenter.DataCenterProductInfo GetDataCenterProductInfo(Context ctx)
        {
            DataRow row = HostDb.Query(ctx, "SELECT FACCOUNTTYPE, FBASEDBOSVERSION FROM T_BAS_PRODUCTINFO").Rows.Cast<DataRow>().FirstOrDefault();
            return new Core.DataCenter.DataCenterProductInfo
            {
                AccountType = row == null ? null : Convert.ToString(row[0]),
                CurrentAccountBasedBOSVersion = row == null ? null : Convert.ToString(row[1]),
                PublishedBOSVersion = VersionBase.GetKingdeeBOSDllVer()
            };
        }

        public static bool SetDataCenterProductInfo(Context ctx, Core.DataCenter.DataCenterProductInfo info)
        {
            HostDb.Execute(ctx, "DELETE FROM T_BAS_PRODUCTINFO");
            return HostDb.Execute(ctx, "INSERT INTO T_BAS_PRODUCTINFO (FACCOUNTTYPE, FBASEDBOSVERSION) VALUES (@type, @version)", new[]
            {
                new SqlParam("@type", KDDbType.String, info.AccountType),
                new SqlParam("@version", KDDbType.String, info.CurrentAccountBasedBOSVersion)
            }) == 1;
        }

        /// <summary>Copies the data centre's own product info into the management centre's list.</summary>
        public static ResultInfo SynchronousProductInfoFromBC(Context ctx)
        {
            Core.DataCenter.DataCenterProductInfo info = GetDataCenterProductInfo(ctx);
            int rows = HostDb.Execute(GetManagementDataCenterContext(""), "UPDATE T_BAS_DATACENTER SET FACCOUNTTYPE=@type, FBASEDBOSVERSION=@version WHERE FID=@id", new[]
            {
                new SqlParam("@type", KDDbType.String, info.AccountType),
                new SqlParam("@version", KDDbType.String, info.DataCenterBasedBOSVersion),
                new SqlParam("@id", KDDbType.String, ctx.DBId)
            });
            return new ResultInfo(rows == 1 ? "" : "The management centre does not list the data centre.", rows == 1);
        }

        /// <summary>An identifier of the data centre for its registration, a digest of what the management centre keeps of it.</summary>
        public static string GetUserRegistrationCode(Context ctx, bool isNew)
        {
            DataRow row = DataCenters("FID=@value", ctx.DBId).FirstOrDefault();
            return row == null ? null : Digest(string.Join("|", row["FID"], row["FNUMBER"], row["FNAME"], row["FTENANTID"]));
        }

        /// <summary>An identifier of the site, a digest of its URL's scheme, host, port and path.</summary>
        public static string GetSoftwareUniqueCodeByUrl(string serverUrl)
        {
            var uri = new Uri(serverUrl);
            return Digest((uri.Scheme + "://" + uri.Host + ":" + uri.Port + uri.AbsolutePath.TrimEnd('/')).ToLowerInvariant());
        }

        private static string Digest(string text)
        {
            using (var sha = SHA1.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, 20);
                return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        /// <summary>The data centre's organisations, named in the context's language.</summary>
        public static DataTable GetOrgList(Context ctx)
        {
            return HostDb.Query(ctx, "SELECT a.FORGID, a.FNUMBER, b.FNAME FROM T_ORG_ORGANIZATIONS a LEFT JOIN T_ORG_ORGANIZATIONS_L b ON a.FORGID=b.FORGID AND b.FLOCALEID=@lcid ORDER BY a.FNUMBER",
                new[] { new SqlParam("@lcid", KDDbType.String, Lcid(ctx)) });
        }

        /// <summary>The data centre's languages (fmsnumber: the LCID), named in the context's language.</summary>
        public static DataTable GetLangList(Context ctx)
        {
            return HostDb.Query(ctx, "SELECT a.FLANGID AS fmsnumber, b.FNAME AS FName FROM T_BAS_LANGUAGE a LEFT JOIN T_BAS_LANGUAGE_L b ON a.FLANGID=b.FLANGID AND b.FLOCALEID=@lcid ORDER BY a.FLANGID",
                new[] { new SqlParam("@lcid", KDDbType.String, Lcid(ctx)) });
        }

        private static int Lcid(Context ctx)
        {
            return (ctx.UserLocale ?? CultureInfo.CurrentCulture).LCID;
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

        /// <summary>Creates each object's tables, or adds their missing columns: an element with a TableName is a table, and its PrimaryKey and ForeignKey (integers, as the keys that records get) and the elements under it with a FieldName are its columns.</summary>
        public static bool AlterTableByMetas(Context ctx, List<string> objsIds)
        {
            foreach (string id in objsIds)
            {
                DataTable xml = HostDb.Query(ctx, "SELECT FKERNELXML FROM T_META_OBJECTTYPE WHERE FID=@id", new[] { new SqlParam("@id", KDDbType.String, id) });
                if (xml.Rows.Count == 0 || xml.Rows[0].IsNull(0)) return false;
                foreach (XElement table in XElement.Parse(Convert.ToString(xml.Rows[0][0])).DescendantsAndSelf().Where(e => e.Attribute("TableName") != null))
                {
                    string name = table.Attribute("TableName").Value;
                    List<string> fields = new[] { table.Attribute("PrimaryKey"), table.Attribute("ForeignKey") }.Where(a => a != null).Select(a => a.Value + " INTEGER")
                        .Concat(table.Descendants().Where(e => e.Attribute("FieldName") != null
                            && e.Ancestors().First(a => a.Attribute("TableName") != null) == table)
                        .Select(e => e.Attribute("FieldName").Value))
                        .GroupBy(f => f.Split(' ')[0], StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                    if (!DBServiceHelper.IsExistTable(ctx, name))
                    {
                        HostDb.Execute(ctx, string.Format("CREATE TABLE {0} ({1})", name, string.Join(",", fields)));
                        continue;
                    }
                    var existing = HostDb.Query(ctx, "PRAGMA table_info(" + name + ")").Rows.Cast<DataRow>().Select(r => Convert.ToString(r["name"]));
                    foreach (string field in fields.Where(f => !existing.Contains(f.Split(' ')[0], StringComparer.OrdinalIgnoreCase)))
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
