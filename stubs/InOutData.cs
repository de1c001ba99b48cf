// Stand-in for the host platform: import and export (a DataSet's table a form's head entity, its columns
// named by field keys), data migration through temporary tables (noted in T_BAS_MIGRATIONTEMP), system
// parameters (each parameter object's values as JSON in T_BAS_SYSPARAMETER.FDATAVALUE), custom upgrade
// plug-ins, and the multi-language texts (T_BAS_RESTEXT and its translations).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Deploy;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.InputOutput;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core.InputOutput
{
    /// <summary>How a DataSet's rows become records: new ones, or updates of the records their Id names.</summary>
    public enum BuildType
    {
        New,
        Update
    }

    public class InputOutputParameter
    {
        public InputOutputParameter()
        {
        }

        public InputOutputParameter(BusinessInfo info, BuildType buildType)
        {
            Info = info;
            BuildType = buildType;
        }

        public string FormId { get; set; }

        public BusinessInfo Info { get; set; }

        public BuildType BuildType { get; set; }

        public DataSet Source { get; set; }
    }

    /// <summary>Which temporary table (made by BuildTempTable) to import into a form.</summary>
    public class ImportDataFromTempTableEventArg
    {
        public string FormId { get; set; }

        public string TempTableName { get; set; }
    }

    public class InputOutputRetParameter
    {
        public IOperationResult Result { get; set; }

        /// <summary>The rows that failed, with their errors.</summary>
        public DataSet FailDataSet { get; set; }
    }
}

namespace Kingdee.BOS.Core
{
    public static class KeyConst
    {
        public const string PRINTSETTING_KEY = "PrintSetting";
        public const string PRINTPAGESETTING_KEY = "PrintPageSetting";
    }
}

namespace Kingdee.BOS.Core.Deploy
{
    /// <summary>A translation of a resource text.</summary>
    public class TextMulEntity
    {
        public string TextId { get; set; }

        public int Lcid { get; set; }

        public string Text { get; set; }
    }
}

namespace Kingdee.BOS.Business.DynamicForm.PlugIn.Import
{
    /// <summary>Imports a DataSet into a form: it builds the records, checks them, saves the good ones and hands back the failed rows.</summary>
    public class ImportEngine : IDisposable
    {
        public IOperationResult ImportData(Context ctx, object view, FormMetadata formMetadata, InputOutputParameter parameter, out DataSet failDataSet)
        {
            IOperationResult result = new ImportDataOperationResult();
            failDataSet = parameter.Source.Clone();
            failDataSet.Tables[0].Columns.Add("Error");
            if (!InOutDataServiceHelper.CheckDataTable(parameter.Source, formMetadata.BusinessInfo, ref result, ctx)) return result;
            ExtendedDataEntitySet records = InOutDataServiceHelper.BuildDynamicFromDataSet(ctx, parameter, ref result);
            for (int i = 0; i < records.DataEntities.Count; i++)
            {
                var single = new ExtendedDataEntitySet();
                single.DataEntities.Add(records.DataEntities[i]);
                IOperationResult check = new ImportDataOperationResult();
                if (InOutDataServiceHelper.CheckDynamicObject(single, formMetadata.BusinessInfo, ref check, ctx))
                {
                    result.OperateResult.AddRange(InOutDataServiceHelper.ImportData(single, formMetadata.BusinessInfo, ctx, "", null).OperateResult);
                    continue;
                }
                result.OperateResult.AddRange(check.OperateResult);
                DataRow failed = failDataSet.Tables[0].Rows.Add(parameter.Source.Tables[0].Rows[i].ItemArray.Concat(new object[] { null }).ToArray());
                failed["Error"] = string.Join("; ", check.OperateResult.Select(r => r.Message));
            }
            return result;
        }

        public void Dispose()
        {
        }
    }
}

namespace Kingdee.BOS.Lang.ServiceHelper
{
    public static class MulLangGetDataServiceHelper
    {
        /// <summary>The id of the resource text, which is added when it is new; an empty text has an empty id.</summary>
        public static string GetResTextTranID(Context ctx, string resText)
        {
            if (string.IsNullOrEmpty(resText)) return "";
            var text = new[] { new SqlParam("@text", KDDbType.String, resText), new SqlParam("@id", KDDbType.String, Guid.NewGuid().ToString("N")) };
            HostDb.Execute(ctx, "INSERT INTO T_BAS_RESTEXT (FID, FTEXT) SELECT @id, @text WHERE NOT EXISTS (SELECT 1 FROM T_BAS_RESTEXT WHERE FTEXT=@text)", text);
            return Convert.ToString(HostDb.Query(ctx, "SELECT FID FROM T_BAS_RESTEXT WHERE FTEXT=@text", text).Rows[0][0]);
        }

        /// <summary>Adds the translation; false when the text already has one in that language.</summary>
        public static bool IsSuccInserted(Context ctx, TextMulEntity textMulEntity)
        {
            return HostDb.Execute(ctx, "INSERT INTO T_BAS_RESTEXT_L (FID, FLOCALEID, FTEXT) SELECT @id, @lcid, @text WHERE NOT EXISTS (SELECT 1 FROM T_BAS_RESTEXT_L WHERE FID=@id AND FLOCALEID=@lcid)", new[]
            {
                new SqlParam("@id", KDDbType.String, textMulEntity.TextId), new SqlParam("@lcid", KDDbType.String, textMulEntity.Lcid),
                new SqlParam("@text", KDDbType.String, textMulEntity.Text)
            }) == 1;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class InOutDataServiceHelper
    {
        public static DataSet LoadDataSet(Context ctx, string commandText, IDictionary<string, object> param)
        {
            return HostDb.QuerySet(ctx, commandText, (param ?? new Dictionary<string, object>()).Select(p => new SqlParam(p.Key, KDDbType.String, p.Value)));
        }

        /// <summary>The highest serial (FSEQ) of the entries of an assistant-data category, 0 when it has none.</summary>
        public static int GetMaxASSISTANTDATASeq(Context ctx, string categoryNumber)
        {
            return Convert.ToInt32(HostDb.Query(ctx, "SELECT COALESCE(MAX(e.FSEQ), 0) FROM T_BAS_ASSISTANTDATAENTRY e INNER JOIN T_BAS_ASSISTANTDATA a ON e.FID=a.FID WHERE a.FNUMBER=@number",
                new[] { new SqlParam("@number", KDDbType.String, categoryNumber) }).Rows[0][0]);
        }

        /// <summary>A new record of the form, its fields at their default values.</summary>
        public static DynamicObject LoadTemplateWithDefault(Context ctx, string formId)
        {
            BusinessInfo info = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo;
            var record = new DynamicObject(info.GetDynamicObjectType());
            foreach (Field field in info.Head.Fields)
            {
                record[field.Key] = field.DefaultValue;
            }
            return record;
        }

        /// <summary>A copy of the form whose head table is a new temporary table holding the page of the records.</summary>
        public static FormMetadata BuildTempTable(Context ctx, DynamicObject[] entityDatas, FormMetadata meta, int pageCount, int pageIndex)
        {
            FormMetadata copy = MetaDataServiceHelper.FromXml<FormMetadata>(MetaDataServiceHelper.ToXml(meta));
            Entity head = copy.BusinessInfo.Head;
            head.TableName = DBServiceHelper.CreateTemporaryTableName(ctx);
            copy.BusinessInfo.Entities.RemoveAll(e => e != head);
            HostDb.Execute(ctx, string.Format("CREATE TABLE {0} ({1} PRIMARY KEY, {2})", head.TableName, head.PrimaryKey, string.Join(", ", head.Fields.Select(f => f.FieldName))));
            HostDb.Execute(ctx, "INSERT INTO T_BAS_MIGRATIONTEMP (FTABLENAME) VALUES (@name)", new[] { new SqlParam("@name", KDDbType.String, head.TableName) });
            int size = (entityDatas.Length + Math.Max(pageCount, 1) - 1) / Math.Max(pageCount, 1);
            DynamicObjectType type = copy.BusinessInfo.GetDynamicObjectType();
            foreach (DynamicObject record in entityDatas.Skip(pageIndex * size).Take(size))
            {
                var row = new DynamicObject(type);
                foreach (var value in record.Values.Where(v => !(v.Value is DynamicObjectCollection)))
                {
                    row[value.Key] = value.Value;
                }
                HostData.Save(ctx, row);
            }
            return copy;
        }

        /// <summary>Copies the temporary table's rows into the form's head table.</summary>
        public static IOperationResult ImportDataFromTempTable(Context ctx, ImportDataFromTempTableEventArg e)
        {
            Entity head = MetaDataServiceHelper.GetFormMetaData(ctx, e.FormId).BusinessInfo.Head;
            string columns = string.Join(", ", new[] { head.PrimaryKey }.Concat(head.Fields.Select(f => f.FieldName)));
            int rows = HostDb.Execute(ctx, string.Format("INSERT INTO {0} ({1}) SELECT {1} FROM {2}", head.TableName, columns, e.TempTableName));
            var result = new DataMigrationOperationResult();
            result.OperateResult.Add(new OperateResult { Name = "Import", SuccessStatus = true, Message = string.Format("{0} rows imported.", rows) });
            return result;
        }

        /// <summary>Drops the temporary tables that data migration made.</summary>
        public static void ClearDataMigrationTempTable(Context ctx)
        {
            string[] tables = HostDb.Query(ctx, "SELECT FTABLENAME FROM T_BAS_MIGRATIONTEMP").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
            DBServiceHelper.DeleteTemporaryTableName(ctx, tables);
            HostDb.Execute(ctx, "DELETE FROM T_BAS_MIGRATIONTEMP");
        }

        /// <summary>The head entity's records: each row of the source's first table, its columns named by field keys (and Id).</summary>
        public static ExtendedDataEntitySet BuildDynamicFromDataSet(Context ctx, InputOutputParameter para, ref IOperationResult result)
        {
            DynamicObjectType type = para.Info.GetDynamicObjectType();
            var records = new ExtendedDataEntitySet();
            foreach (DataRow row in para.Source.Tables[0].Rows)
            {
                var record = new DynamicObject(type);
                foreach (DataColumn column in row.Table.Columns.Cast<DataColumn>().Where(c => para.BuildType == BuildType.Update || c.ColumnName != "Id"))
                {
                    record[column.ColumnName] = row.IsNull(column) ? null : row[column];
                }
                records.DataEntities.Add(record);
            }
            return records;
        }

        /// <summary>False, with an error a column, when the table has columns that are no field of the form.</summary>
        public static bool CheckDataTable(DataSet dataSet, BusinessInfo businessInfo, ref IOperationResult result, Context ctx)
        {
            List<string> keys = businessInfo.Head.Fields.Select(f => f.Key).Concat(new[] { "Id" }).ToList();
            foreach (DataColumn column in dataSet.Tables[0].Columns.Cast<DataColumn>().Where(c => !keys.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase)))
            {
                result.OperateResult.Add(new OperateResult { Name = column.ColumnName, SuccessStatus = false, MessageType = MessageType.FatalError, Message = string.Format("{0} is no field of the form.", column.ColumnName) });
            }
            return result.IsSuccess;
        }

        /// <summary>False, with an error a field, when a record lacks a value that the form requires.</summary>
        public static bool CheckDynamicObject(ExtendedDataEntitySet extendedDataEntitySet, BusinessInfo businessInfo, ref IOperationResult result, Context ctx)
        {
            foreach (DynamicObject record in extendedDataEntitySet.DataEntities)
            {
                foreach (Field field in businessInfo.Head.Fields.Where(f => f.MustInput && (!record.Values.ContainsKey(f.Key) || string.IsNullOrWhiteSpace(Convert.ToString(record[f.Key])))))
                {
                    result.OperateResult.Add(new OperateResult { Name = field.Key, SuccessStatus = false, MessageType = MessageType.FatalError, Message = string.Format("{0} is required.", field.Key) });
                }
            }
            return result.IsSuccess;
        }

        public static IOperationResult ImportData(ExtendedDataEntitySet dataEntitySet, BusinessInfo businessInfo, Context ctx, string operation, OperateOption option)
        {
            var result = new ImportDataOperationResult();
            foreach (DynamicObject record in dataEntitySet.DataEntities)
            {
                HostData.Save(ctx, record);
                result.OperateResult.Add(new OperateResult { PKValue = record["Id"], Name = "Import", SuccessStatus = true, Message = "" });
            }
            return result;
        }

        /// <summary>An empty table named after the head entity, a column a field key.</summary>
        public static DataSet GetImportTemplateData(Context ctx, BusinessInfo businessInfo)
        {
            var data = new DataSet();
            DataTable table = data.Tables.Add(businessInfo.Head.Key);
            foreach (Field field in businessInfo.Head.Fields)
            {
                table.Columns.Add(field.Key);
            }
            return data;
        }

        /// <summary>The records in the import template's shape (with their Id when withId).</summary>
        public static DataSet GetExportDataByImportTemplate(Context ctx, BusinessInfo businessInfo, DynamicObject[] datas, bool withId)
        {
            DataSet data = GetImportTemplateData(ctx, businessInfo);
            DataTable table = data.Tables[0];
            if (withId) table.Columns.Add("Id");
            foreach (DynamicObject record in datas)
            {
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => record.Values.ContainsKey(c.ColumnName) ? record[c.ColumnName] : null).ToArray());
            }
            return data;
        }

        /// <summary>Runs a custom upgrade plug-in (a class named "type, assembly") through its method UpgradeData(Context, Context, Dictionary&lt;string, object&gt;).</summary>
        public static IOperationResult CustomUpgradeData(Context ctx, Context source, string plugName, Dictionary<string, object> globalVariable)
        {
            object plugIn = Activator.CreateInstance(Type.GetType(plugName, true));
            object outcome = plugIn.GetType().GetMethod("UpgradeData").Invoke(plugIn, new object[] { ctx, source, globalVariable });
            return outcome as IOperationResult ?? new OperationResult();
        }
    }

    public static class SystemParameterServiceHelper
    {
        private static SqlParam[] Key(long orgId, long acctBookId, string parameterObjId, long acctPolicyId)
        {
            return new[]
            {
                new SqlParam("@org", KDDbType.String, orgId), new SqlParam("@book", KDDbType.String, acctBookId),
                new SqlParam("@object", KDDbType.String, parameterObjId), new SqlParam("@policy", KDDbType.String, acctPolicyId)
            };
        }

        /// <summary>The parameter object's record, from its saved values; without them, at its defaults (when defaultIfNone) or null.</summary>
        public static DynamicObject Load(Context ctx, long orgId, long acctBookId, string parameterObjId, long acctPolicyId, bool defaultIfNone)
        {
            object json = HostDb.Query(ctx, "SELECT FDATAVALUE FROM T_BAS_SYSPARAMETER WHERE FORGID=@org AND FACCTBOOKID=@book AND FPARAMETEROBJID=@object AND COALESCE(FACCTPOLICYID, 0)=@policy",
                Key(orgId, acctBookId, parameterObjId, acctPolicyId)).Rows.Cast<DataRow>().Select(r => r[0]).FirstOrDefault();
            if (json == null && !defaultIfNone) return null;
            DynamicObject record = InOutDataServiceHelper.LoadTemplateWithDefault(ctx, parameterObjId);
            foreach (var value in json is string ? JsonConvert.DeserializeObject<Dictionary<string, object>>((string)json) : new Dictionary<string, object>())
            {
                record[value.Key] = value.Value;
            }
            return record;
        }

        public static object GetParamter(Context ctx, long orgId, long acctBookId, string parameterObjId, string parameterName, long acctPolicyId)
        {
            DynamicObject record = Load(ctx, orgId, acctBookId, parameterObjId, acctPolicyId, true);
            return record.Values.ContainsKey(parameterName) ? record[parameterName] : null;
        }

        /// <summary>Keeps the record's values for the organisation, account book and policy.</summary>
        public static IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject obj, long orgId, long acctBookId, bool ignoreWarning, long acctPolicyId, string operation)
        {
            SqlParam[] key = Key(orgId, acctBookId, info.GetForm().Id, acctPolicyId);
            string values = JsonConvert.SerializeObject(obj.Values.Where(v => !(v.Value is DynamicObjectCollection)).ToDictionary(v => v.Key, v => v.Value));
            HostDb.Execute(ctx, "DELETE FROM T_BAS_SYSPARAMETER WHERE FORGID=@org AND FACCTBOOKID=@book AND FPARAMETEROBJID=@object AND COALESCE(FACCTPOLICYID, 0)=@policy", key);
            HostDb.Execute(ctx, "INSERT INTO T_BAS_SYSPARAMETER (FID, FORGID, FACCTBOOKID, FPARAMETEROBJID, FACCTPOLICYID, FDATAVALUE) VALUES (@id, @org, @book, @object, @policy, @values)",
                key.Concat(new[] { new SqlParam("@id", KDDbType.String, Guid.NewGuid().ToString("N")), new SqlParam("@values", KDDbType.String, values) }));
            var result = new OperationResult();
            result.OperateResult.Add(new OperateResult { Name = "Save", SuccessStatus = true, Message = "" });
            return result;
        }
    }
}
