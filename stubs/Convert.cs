// Stand-in for the host platform: conversion rules (source form to target form, with the fields each
// target field takes from the source), kept in T_META_CONVERTRULE with their XML, and the push that
// converts source bills into target bills by a rule. A push notes each link in T_META_CONVERTLINK.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    public enum FormOperationEnum
    {
        Push,
        Draw
    }

    public class ConvertRuleMetaData
    {
        public ConvertRuleMetaData()
        {
            FieldMaps = new List<FieldMap>();
        }

        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string SourceFormId { get; set; }

        [XmlAttribute]
        public string TargetFormId { get; set; }

        [XmlAttribute]
        public bool IsDefault { get; set; }

        [XmlElement("FieldMap")]
        public List<FieldMap> FieldMaps { get; set; }
    }

    /// <summary>A target field and the source field it takes its value from.</summary>
    public class FieldMap
    {
        [XmlAttribute]
        public string SourceKey { get; set; }

        [XmlAttribute]
        public string TargetKey { get; set; }
    }

    public class ConvertRuleElement
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string SourceFormId { get; set; }

        public string TargetFormId { get; set; }

        public bool IsDefault { get; set; }
    }

    /// <summary>A form that an operation converts to (a push) or from (a draw), and its rule.</summary>
    public class ConvertBillElement
    {
        public string FormId { get; set; }

        public string RuleId { get; set; }

        public bool IsDefault { get; set; }
    }

    public class ConvertRulePath
    {
        public string SourceFormId { get; set; }

        public string TargetFormId { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs
{
    public class PushArgs
    {
        public string RuleId { get; set; }

        /// <summary>The ids of the source bills.</summary>
        public object[] SourceBillIds { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.Operation
{
    public class ConvertOperationResult
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        public DynamicObject[] TargetDataEntities { get; set; }
    }
}

namespace Kingdee.BOS.Orm
{
    public class OperateOption
    {
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class ConvertServiceHelper
    {
        private static SqlParam[] Values(params object[] nameValues)
        {
            return Enumerable.Range(0, nameValues.Length / 2).Select(i => new SqlParam((string)nameValues[2 * i], KDDbType.String, nameValues[2 * i + 1])).ToArray();
        }

        private static List<ConvertRuleMetaData> Rules(Context ctx, string where, params object[] nameValues)
        {
            return HostDb.Query(ctx, "SELECT FKERNELXML FROM T_META_CONVERTRULE WHERE " + where + " ORDER BY FID", Values(nameValues)).Rows.Cast<DataRow>()
                .Select(r => MetaDataServiceHelper.FromXml<ConvertRuleMetaData>((string)r[0])).ToList();
        }

        public static bool IsExistConvertRuleID(Context ctx, string convertRuleId)
        {
            return IsConvertRuleExist(ctx, convertRuleId);
        }

        public static bool IsConvertRuleExist(Context ctx, string id)
        {
            return HostDb.Query(ctx, "SELECT FID FROM T_META_CONVERTRULE WHERE FID=@id", Values("@id", id)).Rows.Count > 0;
        }

        /// <summary>A rule; the stand-in keeps one state of it, so design and run time read the same.</summary>
        public static ConvertRuleMetaData GetConvertRule(Context ctx, string id, bool runTime = false)
        {
            return Rules(ctx, "FID=@id", "@id", id).FirstOrDefault();
        }

        public static List<ConvertRuleMetaData> GetRulesByFormId(Context ctx, string sourceFormId, string targetFormId)
        {
            return Rules(ctx, "FSOURCEFORMID=@source AND FTARGETFORMID=@target", "@source", sourceFormId, "@target", targetFormId);
        }

        public static DynamicObjectCollection GetRules(Context ctx)
        {
            return HostDb.QueryObjects(ctx, "SELECT FID, FNAME, FSOURCEFORMID, FTARGETFORMID, FISDEFAULT FROM T_META_CONVERTRULE ORDER BY FID");
        }

        public static List<ConvertRulePath> GetAllPaths(Context ctx)
        {
            return HostDb.Query(ctx, "SELECT DISTINCT FSOURCEFORMID, FTARGETFORMID FROM T_META_CONVERTRULE ORDER BY 1, 2").Rows.Cast<DataRow>()
                .Select(r => new ConvertRulePath { SourceFormId = (string)r[0], TargetFormId = (string)r[1] }).ToList();
        }

        /// <summary>The forms that a push converts the form to, or that a draw converts into the form, by their rules.</summary>
        public static List<ConvertBillElement> GetConvertBills(Context ctx, FormOperationEnum op, string formId, bool isOnlyDefault)
        {
            bool push = op == FormOperationEnum.Push;
            return Rules(ctx, (push ? "FSOURCEFORMID" : "FTARGETFORMID") + "=@form AND (@default=0 OR FISDEFAULT=1)", "@form", formId, "@default", isOnlyDefault ? 1 : 0)
                .Select(r => new ConvertBillElement { FormId = push ? r.TargetFormId : r.SourceFormId, RuleId = r.Id, IsDefault = r.IsDefault }).ToList();
        }

        /// <summary>Deletes the rules of the old ids, then keeps each rule under the ISV.</summary>
        public static void SaveRules(Context ctx, List<ConvertRuleMetaData> rules, string[] oldIds, ISV isv)
        {
            foreach (string id in oldIds ?? new string[0])
            {
                DeleteRule(ctx, id);
            }
            foreach (ConvertRuleMetaData rule in rules)
            {
                DeleteRule(ctx, rule.Id);
                HostDb.Execute(ctx, "INSERT INTO T_META_CONVERTRULE (FID, FNAME, FSOURCEFORMID, FTARGETFORMID, FISDEFAULT, FISVID, FKERNELXML) VALUES (@id, @name, @source, @target, @default, @isv, @xml)",
                    Values("@id", rule.Id, "@name", rule.Name, "@source", rule.SourceFormId, "@target", rule.TargetFormId, "@default", rule.IsDefault ? 1 : 0,
                        "@isv", isv == null ? null : isv.Id, "@xml", MetaDataServiceHelper.ToXml(rule)));
            }
        }

        public static void DeleteRules(Context ctx, string sourceFormId, string targetFormId)
        {
            HostDb.Execute(ctx, "DELETE FROM T_META_CONVERTRULE WHERE FSOURCEFORMID=@source AND FTARGETFORMID=@target", Values("@source", sourceFormId, "@target", targetFormId));
        }

        public static void DeleteRule(Context ctx, string ruleId)
        {
            HostDb.Execute(ctx, "DELETE FROM T_META_CONVERTRULE WHERE FID=@id", Values("@id", ruleId));
        }

        /// <summary>Makes a target bill of each source bill, its fields taken as the rule maps them, saves it and links the two.</summary>
        public static ConvertOperationResult Push(Context ctx, PushArgs serviceArgs, OperateOption option)
        {
            ConvertRuleMetaData rule = GetConvertRule(ctx, serviceArgs.RuleId);
            if (rule == null)
            {
                return new ConvertOperationResult { IsSuccess = false, Message = string.Format("The conversion rule {0} does not exist.", serviceArgs.RuleId) };
            }
            DynamicObjectType sourceType = MetaDataServiceHelper.GetFormMetaData(ctx, rule.SourceFormId).BusinessInfo.GetDynamicObjectType();
            DynamicObjectType targetType = MetaDataServiceHelper.GetFormMetaData(ctx, rule.TargetFormId).BusinessInfo.GetDynamicObjectType();
            SqlParam[] ids = serviceArgs.SourceBillIds.Select((id, i) => new SqlParam("@s" + i, KDDbType.String, id)).ToArray();
            var targets = new List<DynamicObject>();
            foreach (DynamicObject source in HostData.Select(ctx, sourceType, sourceType.PrimaryKey + " IN (" + string.Join(",", ids.Select(p => p.Name).DefaultIfEmpty("NULL")) + ")", ids))
            {
                var target = new DynamicObject(targetType);
                foreach (FieldMap map in rule.FieldMaps)
                {
                    target[map.TargetKey] = source[map.SourceKey];
                }
                // The stub saves each target bill and writes its link row during the push itself,
                // whereas the platform's Push only builds the target bills and returns them,
                // leaving the save to the caller.
                HostData.Save(ctx, target);
                HostDb.Execute(ctx, "INSERT INTO T_META_CONVERTLINK (FRULEID, FSOURCEFORMID, FSOURCEID, FTARGETFORMID, FTARGETID) VALUES (@rule, @sform, @sid, @tform, @tid)",
                    Values("@rule", rule.Id, "@sform", rule.SourceFormId, "@sid", source["Id"], "@tform", rule.TargetFormId, "@tid", target["Id"]));
                targets.Add(target);
            }
            return new ConvertOperationResult { IsSuccess = true, Message = "", TargetDataEntities = targets.ToArray() };
        }

        /// <summary>The links that pushes made from the source form's bills to the target form's.</summary>
        public static DynamicObjectCollection GetRuleDatas(Context ctx, string sourceFormId, string targetFormId)
        {
            return HostDb.QueryObjects(ctx, "SELECT FRULEID, FSOURCEID, FTARGETID FROM T_META_CONVERTLINK WHERE FSOURCEFORMID=@source AND FTARGETFORMID=@target ORDER BY FTARGETID",
                Values("@source", sourceFormId, "@target", targetFormId));
        }
    }
}
