// Stand-in for the host platform: its business-data layer. Records are rows of the tables that their
// type (or their form's metadata) names; an OQL filter is SQL over the type's property names, which the
// stand-in turns into column names.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{
    public static class BusinessDataServiceHelper
    {
        /// <summary>The form's records that the filter picks, with the selected properties (all, without a selector).</summary>
        public static DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selector = null, OQLFilter filter = null)
        {
            return Load(ctx, MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo, selector, filter);
        }

        public static DynamicObject[] Load(Context ctx, BusinessInfo businessInfo, List<SelectorItemInfo> selector, OQLFilter filter)
        {
            DynamicObjectType type = businessInfo.GetDynamicObjectType();
            return HostData.Select(ctx, type, filter == null || filter.Count == 0 ? null : HostData.Translate(type, filter[0].FilterString), null,
                selector == null ? null : selector.Select(s => s.Key).ToList());
        }

        /// <summary>Saves the record under its type: a record without an id gets a new one.</summary>
        public static DynamicObject Save(Context ctx, DynamicObject dataObject)
        {
            HostData.Save(ctx, dataObject);
            return dataObject;
        }
    }

    internal static class HostData
    {
        internal static DynamicObject[] Select(Context ctx, DynamicObjectType type, string where, IEnumerable<SqlParam> paramList, ICollection<string> properties = null)
        {
            List<KeyValuePair<string, string>> columns = type.Columns.Where(c => properties == null || c.Key == "Id" || properties.Contains(c.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            string sql = string.Format("SELECT {0} FROM {1}{2} ORDER BY {3}", string.Join(",", columns.Select(c => c.Value)), type.TableName,
                string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where, type.PrimaryKey);
            var records = new List<DynamicObject>();
            foreach (DataRow row in HostDb.Query(ctx, sql, paramList).Rows)
            {
                var record = new DynamicObject(type);
                for (int i = 0; i < columns.Count; i++)
                {
                    record[columns[i].Key] = row.IsNull(i) ? null : row[i];
                }
                foreach (var entry in type.Entries.Where(e => properties == null || properties.Contains(e.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    var rows = (DynamicObjectCollection)record[entry.Key];
                    foreach (DynamicObject child in Select(ctx, entry.Value, entry.Value.ForeignKey + "=@parent", new[] { new SqlParam("@parent", KDDbType.String, record["Id"]) }))
                    {
                        rows.Add(child);
                    }
                }
                records.Add(record);
            }
            return records.ToArray();
        }

        /// <summary>Writes the record's row (inserting it when its id is new) and replaces its entries' rows.</summary>
        internal static void Save(Context ctx, DynamicObject record, object parentId = null)
        {
            DynamicObjectType type = record.DynamicObjectType;
            object id;
            if (!record.Values.TryGetValue("Id", out id) || id == null || Convert.ToString(id) == "" || Convert.ToString(id) == "0")
            {
                record["Id"] = id = HostDb.Query(ctx, string.Format("SELECT COALESCE(MAX(CAST({0} AS INTEGER)), 0) + 1 FROM {1}", type.PrimaryKey, type.TableName)).Rows[0][0];
            }
            var values = type.Columns.Where(c => record.Values.ContainsKey(c.Key)).ToDictionary(c => c.Value, c => record[c.Key], StringComparer.OrdinalIgnoreCase);
            if (parentId != null) values[type.ForeignKey] = parentId;
            List<string> columns = values.Keys.ToList();
            List<SqlParam> paramList = columns.Select((c, i) => new SqlParam("@p" + i, KDDbType.String, values[c])).ToList();
            paramList.Add(new SqlParam("@id", KDDbType.String, id));
            if (HostDb.Execute(ctx, string.Format("UPDATE {0} SET {1} WHERE {2}=@id", type.TableName, string.Join(",", columns.Select((c, i) => c + "=@p" + i)), type.PrimaryKey), paramList) == 0)
            {
                HostDb.Execute(ctx, string.Format("INSERT INTO {0} ({1}) VALUES ({2})", type.TableName, string.Join(",", columns),
                    string.Join(",", columns.Select((c, i) => "@p" + i))), paramList);
            }
            foreach (var entry in type.Entries)
            {
                HostDb.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}=@id", entry.Value.TableName, entry.Value.ForeignKey), new[] { new SqlParam("@id", KDDbType.String, id) });
                foreach (DynamicObject child in (DynamicObjectCollection)record[entry.Key])
                {
                    Save(ctx, child, id);
                }
            }
        }

        /// <summary>An OQL filter over property names as SQL over the type's columns (names in quotes stay).</summary>
        internal static string Translate(DynamicObjectType type, string oql)
        {
            var sql = new StringBuilder();
            for (int i = 0; i < oql.Length;)
            {
                char c = oql[i];
                if (c == '\'')
                {
                    int end = oql.IndexOf('\'', i + 1);
                    while (end >= 0 && end + 1 < oql.Length && oql[end + 1] == '\'') end = oql.IndexOf('\'', end + 2);
                    end = end < 0 ? oql.Length - 1 : end;
                    sql.Append(oql, i, end - i + 1);
                    i = end + 1;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < oql.Length && (char.IsLetterOrDigit(oql[i]) || oql[i] == '_')) i++;
                    sql.Append(type.Column(oql.Substring(start, i - start)));
                }
                else
                {
                    sql.Append(c);
                    i++;
                }
            }
            return sql.ToString();
        }
    }
}
