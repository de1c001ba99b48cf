// Stand-in for the host platform: the report designer's services. Report definitions are rows of
// T_BAS_DEVREPORT in the data centre's database (the designed file in FFILEDATA). A form's data for design
// and printing is a DataSet with a table an entity (named by its key) and a column a field (named by its
// key), beside "Id" and, for an entry, "ParentId". KSQL is rewritten for a few target database types.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Enums
{
    public static class BOSEnums
    {
        /// <summary>What a designed report prints: a bill, or a list of a form's records (kept as the number in FREPORTTYPE).</summary>
        public enum Enu_DevReportType
        {
            Bill,
            List
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.QueryElement
{
    /// <summary>A field that refers to another form's records, and that form.</summary>
    public class SelectField
    {
        public string Key { get; set; }

        public string RefFormId { get; set; }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    /// <summary>A column of a list report: the field it shows.</summary>
    public class ColumnField
    {
        public string Key { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper.Report
{
    public static class DevReportServiceHelper
    {
        // the target database types, by number: 0 takes KSQL as it is; 1 is a dialect of ROWNUM, NVL and SYSDATE;
        // 2 one of LIMIT, COALESCE and CURRENT_TIMESTAMP. Each gives its TOP form ({0} the count, {1} the rest), ISNULL( and GETDATE().
        private static readonly string[][] dialects =
        {
            null,
            new[] { "SELECT * FROM ({1}) WHERE ROWNUM <= {0}", "NVL(", "SYSDATE" },
            new[] { "{1} LIMIT {0}", "COALESCE(", "CURRENT_TIMESTAMP" }
        };

        private static SqlParam[] Id(string id)
        {
            return new[] { new SqlParam("@id", KDDbType.String, id) };
        }

        /// <summary>The report's row, with its file.</summary>
        public static DataSet GetReportDetail(Context ctx, string reportId)
        {
            return HostDb.QuerySet(ctx, "SELECT * FROM T_BAS_DEVREPORT WHERE FID=@id", Id(reportId));
        }

        /// <summary>The reports of the type in the subsystems, without their files.</summary>
        public static DataSet GetReports(Context ctx, string[] subSystemIds, BOSEnums.Enu_DevReportType reportType)
        {
            List<SqlParam> values = subSystemIds.Select((id, i) => new SqlParam("@s" + i, KDDbType.String, id)).ToList();
            string inList = string.Join(",", values.Select(p => p.Name).DefaultIfEmpty("NULL"));
            values.Add(new SqlParam("@type", KDDbType.String, (int)reportType));
            return HostDb.QuerySet(ctx, "SELECT FID, FNAME, FSUBSYSID, FREPORTTYPE, FBILLFORMID, FMODIFYDATE FROM T_BAS_DEVREPORT WHERE FREPORTTYPE=@type AND FSUBSYSID IN ("
                + inList + ") ORDER BY FID", values);
        }

        /// <summary>Writes each row of the DataSet's table by its FID (a row without one gets a new id), with the columns that
        /// T_BAS_DEVREPORT has, and stamps FMODIFYDATE with the time of the save. False when there is no row. A text for a
        /// BLOB column (the file) is its base-64.</summary>
        public static bool SaveReport(Context ctx, DataSet ds)
        {
            var type = new DynamicObjectType("DevReport") { TableName = "T_BAS_DEVREPORT" };
            var blobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow column in HostDb.Query(ctx, "PRAGMA table_info(T_BAS_DEVREPORT)").Rows)
            {
                type.Properties[(string)column["name"]] = (string)column["name"];
                if ((string)column["type"] == "BLOB") blobs.Add((string)column["name"]);
            }
            DataTable table = ds.Tables[0];
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            foreach (DataRow row in table.Rows)
            {
                var record = new DynamicObject(type);
                foreach (DataColumn column in table.Columns.Cast<DataColumn>().Where(c => type.Properties.ContainsKey(c.ColumnName)))
                {
                    object value = row.IsNull(column) ? null : row[column];
                    record[column.ColumnName] = value is string && blobs.Contains(column.ColumnName) ? Convert.FromBase64String((string)value) : value;
                }
                record["Id"] = table.Columns.Contains("FID") ? record["FID"] : null;
                record["FMODIFYDATE"] = now;
                HostData.Save(ctx, record);
            }
            return table.Rows.Count > 0;
        }

        public static bool DeleteReport(Context ctx, string reportId)
        {
            return HostDb.Execute(ctx, "DELETE FROM T_BAS_DEVREPORT WHERE FID=@id", Id(reportId)) > 0;
        }

        /// <summary>The bill form's report saved last, or null.</summary>
        public static string GetReportIdByBillFormId(Context ctx, string billFormId)
        {
            return HostDb.Query(ctx, "SELECT FID FROM T_BAS_DEVREPORT WHERE FBILLFORMID=@id ORDER BY FMODIFYDATE DESC LIMIT 1", Id(billFormId))
                .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).FirstOrDefault();
        }

        /// <summary>The bill's rows, a table an entity of the form.</summary>
        public static DataSet GetBusinessObjectData(Context ctx, BusinessInfo info, object billId)
        {
            return Data(ctx, info, new[] { billId });
        }

        /// <summary>The bills' rows, a table an entity of the form; the report does not change them.</summary>
        public static DataSet GetBillData(Context ctx, string formId, string reportId, object[] pkArray)
        {
            return Data(ctx, MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo, pkArray);
        }

        /// <summary>The form's tables, empty, and the entity of each field by the field's key.</summary>
        public static Tuple<DataSet, Dictionary<string, string>> GetSchemaData(Context ctx, string formId)
        {
            BusinessInfo info = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo;
            return Tuple.Create(Schema(info), info.Entities.SelectMany(e => e.Fields.Select(f => new KeyValuePair<string, string>(f.Key, e.Key))).ToDictionary(p => p.Key, p => p.Value));
        }

        /// <summary>By entity, the fields that refer to another form.</summary>
        public static Dictionary<string, List<SelectField>> GetSelectRefFieldsMap(Context ctx, string formId)
        {
            return MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo.Entities.ToDictionary(e => e.Key,
                e => e.Fields.Where(f => !string.IsNullOrEmpty(f.LookupObject)).Select(f => new SelectField { Key = f.Key, RefFormId = f.LookupObject }).ToList());
        }

        /// <summary>The form's records with the columns' fields (named by their keys; all, without columns), filtered and ordered by
        /// clauses over field keys.</summary>
        public static DataSet GetListReportData(Context ctx, string formId, List<ColumnField> columns, string orderBy, string filter)
        {
            return HostDb.QuerySet(ctx, QueryServiceHelper.GetQueryObject(ctx, new QueryBuilderParemeter
            {
                FormId = formId, FieldKeys = string.Join(",", columns.Select(c => c.Key)), Filter = filter, OrderBy = orderBy
            }).Sql);
        }

        /// <summary>The KSQL for each target database type, a line each, in the order of the types.</summary>
        public static string TranslateKSQL(Context ctx, string ksql, int[] targetDbTypes)
        {
            return string.Join("\n", targetDbTypes.Select(t => Translate(ksql, t)));
        }

        /// <summary>ISNULL( and GETDATE() outside quotes, and a leading SELECT TOP n, in the type's dialect.</summary>
        private static string Translate(string ksql, int dbType)
        {
            if (dbType < 0 || dbType >= dialects.Length) throw new KDException("####", string.Format("Unknown target database type {0}.", dbType));
            string[] dialect = dialects[dbType];
            if (dialect == null) return ksql;
            string[] parts = ksql.Split('\'');
            for (int i = 0; i < parts.Length; i += 2)
            {
                parts[i] = Regex.Replace(parts[i], @"\bISNULL\s*\(", dialect[1], RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\bGETDATE\s*\(\s*\)", dialect[2], RegexOptions.IgnoreCase);
            }
            string sql = string.Join("'", parts);
            Match top = Regex.Match(sql, @"^\s*(SELECT)\s+TOP\s+(\d+)\s+(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return top.Success ? string.Format(dialect[0], top.Groups[2].Value, top.Groups[1].Value + " " + top.Groups[3].Value) : sql;
        }

        /// <summary>A table an entity of the form, with "Id", an entry's "ParentId", and a column a field.</summary>
        private static DataSet Schema(BusinessInfo info)
        {
            var set = new DataSet();
            foreach (Entity entity in info.Entities)
            {
                DataTable table = set.Tables.Add(entity.Key);
                table.Columns.Add("Id", typeof(object));
                if (entity.ParentKey != null) table.Columns.Add("ParentId", typeof(object));
                foreach (Field field in entity.Fields)
                {
                    table.Columns.Add(field.Key, typeof(object));
                }
            }
            return set;
        }

        private static DataSet Data(Context ctx, BusinessInfo info, object[] ids)
        {
            DataSet set = Schema(info);
            DynamicObjectType type = info.GetDynamicObjectType();
            Fill(set, type, BusinessDataServiceHelper.Load(ctx, ids, type), null);
            return set;
        }

        /// <summary>Adds the records to their entity's table, and their entries' rows to theirs.</summary>
        private static void Fill(DataSet set, DynamicObjectType type, IEnumerable<DynamicObject> records, object parentId)
        {
            DataTable table = set.Tables[type.Name];
            foreach (DynamicObject record in records)
            {
                DataRow row = table.NewRow();
                foreach (var value in record.Values.Where(v => table.Columns.Contains(v.Key)))
                {
                    row[value.Key] = value.Value ?? DBNull.Value;
                }
                if (parentId != null) row["ParentId"] = parentId;
                table.Rows.Add(row);
                foreach (var entry in type.Entries)
                {
                    Fill(set, entry.Value, (DynamicObjectCollection)record[entry.Key], record["Id"]);
                }
            }
        }
    }
}
