// Stand-in for the host platform: its business-data layer. Records are rows of the tables that their
// type (or their form's metadata) names; an OQL filter is SQL over the type's property names, which the
// stand-in turns into column names. A bill operation moves the bill's status field (the field of type
// BillStatus: A created, B submitted, C audited) and reports a result a bill. Bill numbers come from the
// form's bill-code rule (T_BAS_BILLCODERULE) and a sequence; a sequence is a counter (T_BAS_SEQUENCE).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.BusinessEntity.BillType;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IOperationResult
    {
        bool IsSuccess { get; }

        List<OperateResult> OperateResult { get; }
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult()
        {
            OperateResult = new List<OperateResult>();
        }

        /// <summary>Whether every item succeeded: false when the result holds a failed one.</summary>
        public bool IsSuccess
        {
            get { return OperateResult.All(r => r.SuccessStatus); }
        }

        public List<OperateResult> OperateResult { get; private set; }
    }

    public class ImportDataOperationResult : OperationResult
    {
    }

    public class DataMigrationOperationResult : OperationResult
    {
    }

    public enum MessageType
    {
        Normal,
        FatalError
    }

    /// <summary>The outcome of an operation on one bill.</summary>
    public class OperateResult
    {
        public object PKValue { get; set; }

        public string Name { get; set; }

        public string Message { get; set; }

        public bool SuccessStatus { get; set; }

        public MessageType MessageType { get; set; }
    }
}

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntitySet
    {
        public ExtendedDataEntitySet()
        {
            DataEntities = new List<DynamicObject>();
        }

        public List<DynamicObject> DataEntities { get; private set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    /// <summary>A query of a form: its fields (keys separated by commas; all when blank), an OQL filter and an order.</summary>
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }

        public string FieldKeys { get; set; }

        public string Filter { get; set; }

        public string OrderBy { get; set; }
    }

    public class QueryObject
    {
        public string Sql { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class BillNoInfo
    {
        public object PKValue { get; set; }

        public string BillNo { get; set; }
    }
}

namespace Kingdee.BOS.BusinessEntity.BillType
{
    public class SimpleBillType
    {
        public string Id { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }
    }
}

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

        public static DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter parameter)
        {
            return HostData.Select(ctx, type, string.IsNullOrWhiteSpace(parameter.Filter) ? null : HostData.Translate(type, parameter.Filter), null,
                string.IsNullOrWhiteSpace(parameter.FieldKeys) ? null : parameter.FieldKeys.Split(',').Select(k => k.Trim()).ToList(),
                string.IsNullOrWhiteSpace(parameter.OrderBy) ? null : HostData.Translate(type, parameter.OrderBy));
        }

        public static DynamicObject[] Load(Context ctx, object[] pkArray, DynamicObjectType type)
        {
            SqlParam[] ids = pkArray.Select((id, i) => new SqlParam("@k" + i, KDDbType.String, id)).ToArray();
            return HostData.Select(ctx, type, type.PrimaryKey + " IN (" + string.Join(",", ids.Select(p => p.Name).DefaultIfEmpty("NULL")) + ")", ids);
        }

        public static DynamicObject LoadSingle(Context ctx, string pk, DynamicObjectType type)
        {
            return Load(ctx, new object[] { pk }, type).FirstOrDefault();
        }

        /// <summary>Saves the record under its type: a record without an id gets a new one.</summary>
        public static DynamicObject Save(Context ctx, DynamicObject dataObject)
        {
            HostData.Save(ctx, dataObject);
            return dataObject;
        }

        public static DynamicObject[] Save(Context ctx, DynamicObject[] dataObjects)
        {
            return dataObjects.Select(o => Save(ctx, o)).ToArray();
        }

        public static DynamicObject[] Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataObjects)
        {
            return Save(ctx, dataObjects);
        }

        public static IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject dataObject)
        {
            var result = new OperationResult();
            Save(ctx, dataObject);
            // This stub always adds one successful item and runs no check on the record. The
            // platform's save runs the form's validation and can return failed items, so a
            // caller's IsSuccess test never sees a failure here.
            result.OperateResult.Add(new OperateResult { PKValue = dataObject["Id"], Name = "Save", SuccessStatus = true, Message = "" });
            return result;
        }

        /// <summary>Deletes the records of the ids, with their entries' rows.</summary>
        public static void Delete(Context ctx, object[] ids, DynamicObjectType type)
        {
            foreach (object id in ids)
            {
                var key = new[] { new SqlParam("@id", KDDbType.String, id) };
                foreach (DynamicObjectType entry in type.Entries.Values)
                {
                    HostDb.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}=@id", entry.TableName, entry.ForeignKey), key);
                }
                HostDb.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}=@id", type.TableName, type.PrimaryKey), key);
            }
        }

        /// <summary>Sets each bill's status: the one paired with it, or else the one the operation leaves.</summary>
        public static IOperationResult SetBillStatus(Context ctx, BusinessInfo businessInfo, List<KeyValuePair<object, object>> pkBillStatus, OperateOption option, string operNumber)
        {
            string operationStatus = Operation(businessInfo, operNumber);
            return Operate(ctx, businessInfo, pkBillStatus.Select(p => p.Key), operNumber,
                (id, current) => Convert.ToString(pkBillStatus.First(p => Equals(p.Key, id)).Value) is string given && given != "" ? given : operationStatus);
        }

        public static IOperationResult Submit(Context ctx, BusinessInfo businessInfo, object[] ids, string operNumber)
        {
            return Operate(ctx, businessInfo, ids, operNumber ?? "Submit", (id, current) => current == "C" ? null : "B");
        }

        public static IOperationResult Audit(Context ctx, BusinessInfo businessInfo, object[] ids)
        {
            return Operate(ctx, businessInfo, ids, "Audit", (id, current) => current == "B" ? "C" : null);
        }

        /// <summary>Runs an operation that the form declares: it moves the status when it names one, and otherwise changes nothing.</summary>
        public static IOperationResult DoNothing(Context ctx, BusinessInfo businessInfo, object[] ids, string operationNumber, OperateOption option)
        {
            bool declared = businessInfo.Operations.Any(o => o.Key == operationNumber);
            string status = Operation(businessInfo, operationNumber);
            return Operate(ctx, businessInfo, ids, operationNumber, (id, current) => !declared ? null : status ?? current);
        }

        private static string Operation(BusinessInfo businessInfo, string key)
        {
            return businessInfo.Operations.Where(o => o.Key == key).Select(o => o.ToStatus).FirstOrDefault();
        }

        /// <summary>Moves each bill to the status that the rule gives for it (null: the operation does not apply to the bill).</summary>
        private static IOperationResult Operate(Context ctx, BusinessInfo businessInfo, IEnumerable<object> ids, string operation, Func<object, string, string> target)
        {
            Entity head = businessInfo.Head;
            Field status = head.Fields.FirstOrDefault(f => f.FieldType == "BillStatus");
            var result = new OperationResult();
            foreach (object id in ids)
            {
                var key = new[] { new SqlParam("@id", KDDbType.String, id) };
                DataRow row = status == null ? null : HostDb.Query(ctx, string.Format("SELECT {0} FROM {1} WHERE {2}=@id", status.FieldName, head.TableName, head.PrimaryKey), key)
                    .Rows.Cast<DataRow>().FirstOrDefault();
                string next = row == null ? null : target(id, row.IsNull(0) ? "A" : Convert.ToString(row[0]));
                if (next != null)
                {
                    HostDb.Execute(ctx, string.Format("UPDATE {0} SET {1}=@status WHERE {2}=@id", head.TableName, status.FieldName, head.PrimaryKey),
                        key.Concat(new[] { new SqlParam("@status", KDDbType.String, next) }));
                }
                result.OperateResult.Add(new OperateResult
                {
                    PKValue = id, Name = operation, SuccessStatus = next != null,
                    Message = next != null ? "" : row == null ? string.Format("The bill {0} does not exist.", id) : string.Format("{0} does not apply to the bill {1}.", operation, id),
                    MessageType = next != null ? MessageType.Normal : MessageType.FatalError
                });
            }
            return result;
        }

        /// <summary>A number a bill: the prefix of the form's bill-code rule and the rule's next serial numbers, padded to its length.</summary>
        public static List<BillNoInfo> GetBillNo(Context ctx, string formId, DynamicObject[] dataEntities, Dictionary<string, object> options)
        {
            DataRow rule = HostDb.Query(ctx, "SELECT FPREFIX, FLENGTH FROM T_BAS_BILLCODERULE WHERE FBILLFORMID=@form ORDER BY FID", new[] { new SqlParam("@form", KDDbType.String, formId) })
                .Rows.Cast<DataRow>().FirstOrDefault();
            string prefix = rule == null ? formId : Convert.ToString(rule[0]);
            int length = rule == null || rule.IsNull(1) ? 4 : Convert.ToInt32(rule[1]);
            int[] serials = DBServiceHelper.GetSequenceInt32(ctx, "BillNo." + formId, dataEntities.Length);
            return dataEntities.Select((e, i) => new BillNoInfo { PKValue = e.Values.ContainsKey("Id") ? e["Id"] : null, BillNo = prefix + serials[i].ToString().PadLeft(length, '0') }).ToList();
        }

        /// <summary>The bill types of the form, whose column (when given) holds the value, for the parameter form (when given).</summary>
        public static List<SimpleBillType> GetBillTypeInfos(Context ctx, string formId, string fieldName, string fieldValue, string paraFormId)
        {
            bool byField = !string.IsNullOrWhiteSpace(fieldName) && fieldName.All(c => char.IsLetterOrDigit(c) || c == '_');
            return HostDb.Query(ctx, "SELECT FBILLTYPEID, FNUMBER, FNAME FROM T_BAS_BILLTYPE WHERE FBILLFORMID=@form AND (@para IS NULL OR @para='' OR FPARAFORMID=@para)"
                    + (byField ? " AND " + fieldName + "=@value" : "") + " ORDER BY FNUMBER", new[]
                    {
                        new SqlParam("@form", KDDbType.String, formId), new SqlParam("@para", KDDbType.String, paraFormId), new SqlParam("@value", KDDbType.String, fieldValue)
                    }).Rows.Cast<DataRow>()
                .Select(r => new SimpleBillType { Id = Convert.ToString(r[0]), Number = r[1] as string, Name = r[2] as string }).ToList();
        }
    }

    /// <summary>Queries of a form: its fields (aliased by their keys) from its head table.</summary>
    public static class QueryServiceHelper
    {
        public static QueryObject GetQueryObject(Context ctx, QueryBuilderParemeter para)
        {
            DynamicObjectType type = MetaDataServiceHelper.GetFormMetaData(ctx, para.FormId).BusinessInfo.GetDynamicObjectType();
            IEnumerable<string> keys = string.IsNullOrWhiteSpace(para.FieldKeys) ? type.Columns.Select(c => c.Key) : para.FieldKeys.Split(',').Select(k => k.Trim());
            var sql = new StringBuilder("SELECT " + string.Join(", ", keys.Select(k => type.Column(k) + " AS " + k)) + " FROM " + type.TableName);
            if (!string.IsNullOrWhiteSpace(para.Filter)) sql.Append(" WHERE ").Append(HostData.Translate(type, para.Filter));
            if (!string.IsNullOrWhiteSpace(para.OrderBy)) sql.Append(" ORDER BY ").Append(HostData.Translate(type, para.OrderBy));
            return new QueryObject { Sql = sql.ToString() };
        }

        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList)
        {
            return HostDb.QueryObjects(ctx, GetQueryObject(ctx, para).Sql, paramList);
        }

        public static DataTable GetDataTable(Context ctx, QueryBuilderParemeter para, List<SqlParam> paramList)
        {
            return HostDb.Query(ctx, GetQueryObject(ctx, para).Sql, paramList);
        }
    }

    public static class TimeServiceHelper
    {
        /// <summary>The server's date and time.</summary>
        public static DateTime GetSystemDateTime(Context ctx)
        {
            // This stub reads the local clock of the calling process. The platform's helper
            // returns the time that its server reports, so the two can differ when the machines'
            // clocks or time zones differ.
            return DateTime.Now;
        }
    }

    internal static class HostData
    {
        internal static DynamicObject[] Select(Context ctx, DynamicObjectType type, string where, IEnumerable<SqlParam> paramList, ICollection<string> properties = null, string orderBy = null)
        {
            List<KeyValuePair<string, string>> columns = type.Columns.Where(c => properties == null || c.Key == "Id" || properties.Contains(c.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            string sql = string.Format("SELECT {0} FROM {1}{2} ORDER BY {3}", string.Join(",", columns.Select(c => c.Value)), type.TableName,
                string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where, orderBy ?? type.PrimaryKey);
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
