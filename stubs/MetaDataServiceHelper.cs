// Stand-in for the host platform: its metadata store. Objects are kept by id in T_META_OBJECTTYPE of the
// data centre's database (their XML in FKERNELXML, their names in T_META_OBJECTTYPE_L); domain models,
// menu bar templates, the console, validation types and enums are rows of their own tables. The web
// server's images are the files of the folder that the setting ImageFolder names.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Designer;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ElementMetadata;
using Kingdee.BOS.Core.Metadata.SystemElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        // the design-time copies (their XML), by data centre and id
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        private static SqlParam[] Id(string id)
        {
            return new[] { new SqlParam("@id", KDDbType.String, id) };
        }

        internal static string ToXml(object metadata)
        {
            var writer = new StringWriter();
            new XmlSerializer(metadata.GetType()).Serialize(writer, metadata);
            return writer.ToString();
        }

        internal static T FromXml<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        public static FormMetadata GetFormMetaData(Context ctx, string formId)
        {
            var metadata = Load(ctx, formId, "", true) as FormMetadata;
            if (metadata == null) throw new KDException("####", string.Format("The form {0} has no metadata.", formId));
            return metadata;
        }

        /// <summary>The object's metadata from the database (bRuntime), or as last loaded or saved; with a layout view, only that layout.</summary>
        public static AbstractBusinessMetadata Load(Context ctx, string id, string layoutViewId, bool bRuntime)
        {
            string xml;
            lock (cache)
            {
                if (bRuntime || !cache.TryGetValue(ctx.DBId + "/" + id, out xml))
                {
                    xml = HostDb.Query(ctx, "SELECT FKERNELXML FROM T_META_OBJECTTYPE WHERE FID=@id", Id(id)).Rows.Cast<DataRow>().Select(r => r[0] as string).FirstOrDefault();
                    cache[ctx.DBId + "/" + id] = xml;
                }
            }
            AbstractBusinessMetadata metadata = xml == null ? null : FromXml<FormMetadata>(xml);
            var form = metadata as FormMetadata;
            if (form != null && !string.IsNullOrEmpty(layoutViewId))
            {
                form.Layouts = form.Layouts.Where(l => l.Id == layoutViewId).ToList();
            }
            return metadata;
        }

        public static AbstractBusinessMetadata LoadByModelTypeId(Context ctx, string id, int modelTypeId, bool bRuntime)
        {
            AbstractBusinessMetadata metadata = Load(ctx, id, "", bRuntime);
            return metadata != null && metadata.ModelTypeId == modelTypeId ? metadata : null;
        }

        /// <summary>The form with the fields and entities of its extensions added.</summary>
        public static AbstractBusinessMetadata Merge(Context ctx, string id, string[] extendFormIds)
        {
            var form = (FormMetadata)Load(ctx, id, "", true);
            foreach (string extensionId in extendFormIds ?? new string[0])
            {
                var extension = (FormMetadata)Load(ctx, extensionId, "", true);
                foreach (Entity entity in extension.BusinessInfo.Entities)
                {
                    Entity own = form.BusinessInfo.GetEntity(entity.Key);
                    if (own == null) form.BusinessInfo.Entities.Add(entity);
                    else own.Fields.AddRange(entity.Fields.Where(f => own.Fields.All(o => o.Key != f.Key)));
                }
            }
            return form;
        }

        public static AbstractBusinessMetadata LoadBaseObjectMetaData(Context ctx, string baseObjectId, bool bLoadSubObject)
        {
            return bLoadSubObject ? Merge(ctx, baseObjectId, GetExtendObjectTypeId(ctx, baseObjectId).ToArray()) : Load(ctx, baseObjectId, "", true);
        }

        public static List<string> GetExtendObjectTypeId(Context ctx, string specificFormId)
        {
            return Ids(ctx, "SELECT FID FROM T_META_OBJECTTYPE WHERE FBASEOBJECTID=@id AND FISEXTEND=1 ORDER BY FID", specificFormId);
        }

        public static bool IsExistSubClass(Context ctx, string id)
        {
            return Ids(ctx, "SELECT FID FROM T_META_OBJECTTYPE WHERE FBASEOBJECTID=@id AND FISEXTEND=0", id).Count > 0;
        }

        /// <summary>The objects whose fields refer to the object.</summary>
        public static List<string> GetRefMetaObject(Context ctx, string id)
        {
            return HostDb.Query(ctx, "SELECT FID, FKERNELXML FROM T_META_OBJECTTYPE WHERE FKERNELXML IS NOT NULL ORDER BY FID").Rows.Cast<DataRow>()
                .Where(r => XElement.Parse((string)r[1]).Descendants("Field").Any(f => (string)f.Attribute("LookupObject") == id))
                .Select(r => (string)r[0]).ToList();
        }

        public static bool IsExistRef(Context ctx, string id)
        {
            return GetRefMetaObject(ctx, id).Count > 0;
        }

        public static bool IsExistMetaObjectType(Context ctx, string id)
        {
            return Ids(ctx, "SELECT FID FROM T_META_OBJECTTYPE WHERE FID=@id", id).Count > 0;
        }

        public static bool IsExistMetaObjectType(Context ctx, string id, int modelTypeId)
        {
            return HostDb.Query(ctx, "SELECT FID FROM T_META_OBJECTTYPE WHERE FID=@id AND FMODELTYPEID=@type",
                Id(id).Concat(new[] { new SqlParam("@type", KDDbType.String, modelTypeId) })).Rows.Count > 0;
        }

        private static List<string> Ids(Context ctx, string sql, string id)
        {
            return HostDb.Query(ctx, sql, Id(id)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToList();
        }

        public static string GetFormMetaDataVison(Context ctx, string formId)
        {
            return Ids(ctx, "SELECT FVERSION FROM T_META_OBJECTTYPE WHERE FID=@id", formId).FirstOrDefault();
        }

        /// <summary>An object without an ISV, or of the ISV given, can be edited.</summary>
        public static bool CanEdit(Context ctx, string id, ISV currentIsv)
        {
            return HostDb.Query(ctx, "SELECT FISVID FROM T_META_OBJECTTYPE WHERE FID=@id", Id(id)).Rows.Cast<DataRow>()
                .Any(r => r.IsNull(0) || (string)r[0] == "" || (currentIsv != null && (string)r[0] == currentIsv.Id));
        }

        /// <summary>Keeps the object, with a new version, and its name in the user's language.</summary>
        public static void Save(Context ctx, AbstractBusinessMetadata metaData)
        {
            var values = new[]
            {
                new SqlParam("@id", KDDbType.String, metaData.Id), new SqlParam("@type", KDDbType.String, metaData.ModelTypeId),
                new SqlParam("@sub", KDDbType.String, metaData.SubSystemId), new SqlParam("@base", KDDbType.String, metaData.BaseObjectId),
                new SqlParam("@ext", KDDbType.String, metaData.IsExtension ? 1 : 0), new SqlParam("@isv", KDDbType.String, metaData.IsvId),
                new SqlParam("@version", KDDbType.String, Guid.NewGuid().ToString("N")), new SqlParam("@xml", KDDbType.String, ToXml(metaData)),
                new SqlParam("@name", KDDbType.String, metaData.Name), new SqlParam("@lcid", KDDbType.String, Lcid(ctx))
            };
            if (HostDb.Execute(ctx, "UPDATE T_META_OBJECTTYPE SET FMODELTYPEID=@type, FSUBSYSID=@sub, FBASEOBJECTID=@base, FISEXTEND=@ext, FISVID=@isv, FVERSION=@version, FKERNELXML=@xml WHERE FID=@id", values) == 0)
            {
                HostDb.Execute(ctx, "INSERT INTO T_META_OBJECTTYPE (FID, FMODELTYPEID, FSUBSYSID, FBASEOBJECTID, FISEXTEND, FISVID, FVERSION, FKERNELXML) VALUES (@id, @type, @sub, @base, @ext, @isv, @version, @xml)", values);
            }
            HostDb.Execute(ctx, "DELETE FROM T_META_OBJECTTYPE_L WHERE FID=@id AND FLOCALEID=@lcid", values);
            HostDb.Execute(ctx, "INSERT INTO T_META_OBJECTTYPE_L (FID, FLOCALEID, FNAME) VALUES (@id, @lcid, @name)", values);
            lock (cache) cache[ctx.DBId + "/" + metaData.Id] = values[7].Value as string;
        }

        /// <summary>Saves, unless another user has checked the object out.</summary>
        public static IDEOperateResult SaveForIDE(Context ctx, AbstractBusinessMetadata metaData)
        {
            if (SQLScriptServiceHelper.IsBusinessObjectCheckedOut(ctx, "", metaData.Id, ctx.UserName) == 2)
            {
                return new IDEOperateResult { Successful = false, Message = string.Format("{0} is checked out by another user.", metaData.Id) };
            }
            Save(ctx, metaData);
            return new IDEOperateResult { Successful = true, Message = "" };
        }

        public static void SaveLookupclass(Context ctx, AbstractBusinessMetadata metaData, string lookupClassId)
        {
            Save(ctx, metaData);
            HostDb.Execute(ctx, "UPDATE T_META_OBJECTTYPE SET FLOOKUPCLASSID=@class WHERE FID=@id", Id(metaData.Id).Concat(new[] { new SqlParam("@class", KDDbType.String, lookupClassId) }));
        }

        public static void Delete(Context ctx, string id, ISV currentIsv)
        {
            if (!CanEdit(ctx, id, currentIsv)) throw new KDException("####", string.Format("{0} belongs to another ISV.", id));
            HostDb.Execute(ctx, "DELETE FROM T_META_OBJECTTYPE WHERE FID=@id", Id(id));
            HostDb.Execute(ctx, "DELETE FROM T_META_OBJECTTYPE_L WHERE FID=@id", Id(id));
            lock (cache) cache.Remove(ctx.DBId + "/" + id);
        }

        /// <summary>A new form of the model type: a copy of its template (an object type marked FISTEMPALTE), or an empty form.</summary>
        public static FormMetadata CreateFormTemplate(Context ctx, int modelTypeId, ISV isv)
        {
            string templateId = HostDb.Query(ctx, "SELECT FID FROM T_META_OBJECTTYPE WHERE FISTEMPALTE=1 AND FMODELTYPEID=@type ORDER BY FID",
                new[] { new SqlParam("@type", KDDbType.String, modelTypeId) }).Rows.Cast<DataRow>().Select(r => (string)r[0]).FirstOrDefault();
            FormMetadata form = templateId == null ? new FormMetadata { ModelTypeId = modelTypeId } : FromXml<FormMetadata>(ToXml(GetFormMetaData(ctx, templateId)));
            form.Id = (isv == null ? "" : isv.Id + "_") + Guid.NewGuid().ToString("N");
            form.IsvId = isv == null ? null : isv.Id;
            form.BaseObjectId = templateId;
            return form;
        }

        public static List<LookUpObject> GetLookupObjects(Context ctx, LookUpObjectFilter filter)
        {
            return HostDb.Query(ctx, "SELECT o.FID, n.FNAME, o.FMODELTYPEID, o.FLOOKUPCLASSID FROM T_META_OBJECTTYPE o LEFT JOIN T_META_OBJECTTYPE_L n ON o.FID=n.FID AND n.FLOCALEID=@lcid"
                    + " WHERE o.FLOOKUPCLASSID IS NOT NULL AND (@class IS NULL OR o.FLOOKUPCLASSID=@class) AND (@sub IS NULL OR o.FSUBSYSID=@sub) ORDER BY o.FID", new[]
                    {
                        new SqlParam("@lcid", KDDbType.String, Lcid(ctx)), new SqlParam("@class", KDDbType.String, filter.LookupClassId),
                        new SqlParam("@sub", KDDbType.String, filter.SubSystemId)
                    }).Rows.Cast<DataRow>()
                .Select(r => new LookUpObject { Id = (string)r[0], Name = r[1] as string, ModelTypeId = Convert.ToInt32(r[2]), LookupClassId = (string)r[3] }).ToList();
        }

        public static List<DomainModel> GetDomainModelList(Context ctx)
        {
            return GetDomainModelList(ctx, null);
        }

        /// <summary>The domain models (T_META_DOMAINMODEL) of the ids, or all, with their element groups.</summary>
        public static List<DomainModel> GetDomainModelList(Context ctx, List<int> modelIds)
        {
            DataTable groups = HostDb.Query(ctx, "SELECT FMODELID, FGROUPID, FNAME FROM T_META_ELEMENTGROUP ORDER BY FGROUPID");
            return HostDb.Query(ctx, "SELECT FID, FNAME, FIMGKEY, FDESIGNERCLASS FROM T_META_DOMAINMODEL ORDER BY FID").Rows.Cast<DataRow>()
                .Where(r => modelIds == null || modelIds.Contains(Convert.ToInt32(r[0])))
                .Select(r => new DomainModel
                {
                    Id = Convert.ToInt32(r[0]), Name = r[1] as string, ImgKey = r[2] as string, DesignerClass = r[3] as string,
                    ElementGroups = groups.Rows.Cast<DataRow>().Where(g => Convert.ToInt32(g[0]) == Convert.ToInt32(r[0]))
                        .Select(g => new ElementGroup { Id = Convert.ToInt32(g[1]), Name = g[2] as string }).ToList()
                }).ToList();
        }

        public static DynamicObject GetSubSystemByID(Context ctx, string id)
        {
            return HostDb.QueryObjects(ctx, "SELECT * FROM T_META_SUBSYSTEM WHERE FID=@id", Id(id)).FirstOrDefault();
        }

        public static List<DynamicObject> GetEnumObjectList(Context ctx)
        {
            return HostDb.QueryObjects(ctx, "SELECT FID, FNAME FROM T_META_FORMENUM ORDER BY FID").ToList();
        }

        public static List<FormValidationType> GetFormValidationTypes(Context ctx)
        {
            return HostDb.Query(ctx, "SELECT FID, FNAME FROM T_META_VALIDATIONTYPE ORDER BY FID").Rows.Cast<DataRow>()
                .Select(r => new FormValidationType { Id = Convert.ToString(r[0]), Name = r[1] as string }).ToList();
        }

        /// <summary>The menu bar template of an element type (T_META_BARTEMPLATE).</summary>
        public static BarDataManager GetMenuTemplates(Context ctx, int elementType)
        {
            return new BarDataManager
            {
                BarItems = HostDb.Query(ctx, "SELECT FKEY, FCAPTION FROM T_META_BARTEMPLATE WHERE FELEMENTTYPE=@type ORDER BY FSEQ",
                        new[] { new SqlParam("@type", KDDbType.String, elementType) }).Rows.Cast<DataRow>()
                    .Select(r => new BarItem { Key = (string)r[0], Caption = r[1] as string }).ToList()
            };
        }

        public static void UpdateBarItemTmplate(Context ctx, BarDataManager barDataManager, DomainModel domainModel, int elementType)
        {
            var type = new SqlParam("@type", KDDbType.String, elementType);
            HostDb.Execute(ctx, "DELETE FROM T_META_BARTEMPLATE WHERE FELEMENTTYPE=@type", new[] { type });
            for (int i = 0; i < barDataManager.BarItems.Count; i++)
            {
                HostDb.Execute(ctx, "INSERT INTO T_META_BARTEMPLATE (FELEMENTTYPE, FSEQ, FKEY, FCAPTION) VALUES (@type, @seq, @key, @caption)", new[]
                {
                    type, new SqlParam("@seq", KDDbType.String, i), new SqlParam("@key", KDDbType.String, barDataManager.BarItems[i].Key),
                    new SqlParam("@caption", KDDbType.String, barDataManager.BarItems[i].Caption)
                });
            }
        }

        public static List<ConsoleSubFunc> GetSubFuncList(Context ctx)
        {
            return HostDb.Query(ctx, "SELECT a.FSUBFUNCID, b.FNAME FROM T_META_CONSOLESUBFUNC a LEFT JOIN T_META_CONSOLESUBFUNC_L b ON a.FSUBFUNCID=b.FSUBFUNCID AND b.FLOCALEID=@lcid ORDER BY a.FSUBFUNCID",
                    new[] { new SqlParam("@lcid", KDDbType.String, Lcid(ctx)) }).Rows.Cast<DataRow>()
                .Select(r => new ConsoleSubFunc { Id = (string)r[0], Name = r[1] as string }).ToList();
        }

        public static List<ConsoleDetailFunc> GetConsoleDetailFunc(Context ctx, string strSubFuncID)
        {
            return HostDb.Query(ctx, "SELECT a.FDETAILFUNCID, b.FNAME, a.FOBJECTID FROM T_META_CONSOLEDETAIL a LEFT JOIN T_META_CONSOLEDETAIL_L b ON a.FDETAILFUNCID=b.FDETAILFUNCID AND b.FLOCALEID=@lcid"
                    + " WHERE a.FSUBFUNCID=@id ORDER BY a.FDETAILFUNCID", Id(strSubFuncID).Concat(new[] { new SqlParam("@lcid", KDDbType.String, Lcid(ctx)) })).Rows.Cast<DataRow>()
                .Select(r => new ConsoleDetailFunc { Id = (string)r[0], Name = r[1] as string, ObjectId = r[2] as string }).ToList();
        }

        /// <summary>The forms whose id or name holds the filter text, each with its place in the console menu, if any.</summary>
        public static List<MenuPublishInfo> GetMenuPublishList(Context ctx, string filter)
        {
            return HostDb.Query(ctx, "SELECT o.FID, n.FNAME, d.FSUBFUNCID FROM T_META_OBJECTTYPE o LEFT JOIN T_META_OBJECTTYPE_L n ON o.FID=n.FID AND n.FLOCALEID=@lcid"
                    + " LEFT JOIN T_META_CONSOLEDETAIL d ON d.FOBJECTID=o.FID WHERE o.FID LIKE @filter OR n.FNAME LIKE @filter ORDER BY o.FID", new[]
                    {
                        new SqlParam("@lcid", KDDbType.String, Lcid(ctx)), new SqlParam("@filter", KDDbType.String, "%" + filter + "%")
                    }).Rows.Cast<DataRow>()
                .Select(r => new MenuPublishInfo { FormId = (string)r[0], FormName = r[1] as string, SubFuncId = r[2] as string, IsPublished = !r.IsNull(2) }).ToList();
        }

        /// <summary>Adds each form to the console, under its sub-function, as an entry named after the form.</summary>
        public static void PublishFormMenu(Context ctx, List<MenuPublishInfo> toPublishFormList)
        {
            UnPublishFormMenu(ctx, toPublishFormList);
            foreach (MenuPublishInfo info in toPublishFormList)
            {
                var values = new[]
                {
                    new SqlParam("@id", KDDbType.String, info.FormId), new SqlParam("@sub", KDDbType.String, info.SubFuncId),
                    new SqlParam("@name", KDDbType.String, info.FormName), new SqlParam("@lcid", KDDbType.String, Lcid(ctx))
                };
                HostDb.Execute(ctx, "INSERT INTO T_META_CONSOLEDETAIL (FDETAILFUNCID, FSUBFUNCID, FOBJECTID) VALUES (@id, @sub, @id)", values);
                HostDb.Execute(ctx, "INSERT INTO T_META_CONSOLEDETAIL_L (FDETAILFUNCID, FLOCALEID, FNAME) VALUES (@id, @lcid, @name)", values);
            }
        }

        public static void UnPublishFormMenu(Context ctx, List<MenuPublishInfo> toUnPublishFormList)
        {
            foreach (MenuPublishInfo info in toUnPublishFormList)
            {
                HostDb.Execute(ctx, "DELETE FROM T_META_CONSOLEDETAIL_L WHERE FDETAILFUNCID IN (SELECT FDETAILFUNCID FROM T_META_CONSOLEDETAIL WHERE FOBJECTID=@id)", Id(info.FormId));
                HostDb.Execute(ctx, "DELETE FROM T_META_CONSOLEDETAIL WHERE FOBJECTID=@id", Id(info.FormId));
            }
        }

        public static string GetConvertFlowID(Context ctx, string sourceFormID, string targetFormID)
        {
            return ConvertServiceHelper.GetRulesByFormId(ctx, sourceFormID, targetFormID).Select(r => r.Id).FirstOrDefault();
        }

        public static List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormID, string targetFormID)
        {
            return ConvertServiceHelper.GetRulesByFormId(ctx, sourceFormID, targetFormID)
                .Select(r => new ConvertRuleElement { Id = r.Id, Name = r.Name, SourceFormId = r.SourceFormId, TargetFormId = r.TargetFormId, IsDefault = r.IsDefault }).ToList();
        }

        public static List<ConvertBillElement> GetConvertBills(Context ctx, FormOperationEnum op, string formID)
        {
            return ConvertServiceHelper.GetConvertBills(ctx, op, formID, false);
        }

        /// <summary>The names (without extension) of the image files in the web server's image folder.</summary>
        public static List<string> GetWebServerImageKeyList(Context ctx)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KDConfiguration.GetValue("ImageFolder") ?? "images");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileNameWithoutExtension).OrderBy(k => k).ToList() : new List<string>();
        }

        internal static int Lcid(Context ctx)
        {
            return (ctx.UserLocale ?? System.Globalization.CultureInfo.CurrentCulture).LCID;
        }
    }

    public static class CommonFilterServiceHelper
    {
        private static readonly string[] unsupported = { "ComboSource", "OtherGroup", "Group" };

        /// <summary>The fields of the form that a filter can use: all but combo sources and groups.</summary>
        public static FilterMetaData GetFilterMetaData(Context ctx, string typeId)
        {
            return new FilterMetaData
            {
                FormId = typeId,
                Fields = MetaDataServiceHelper.GetFormMetaData(ctx, typeId).BusinessInfo.Entities.SelectMany(e => e.Fields)
                    .Where(f => !unsupported.Contains(f.FieldType)).ToList()
            };
        }
    }
}

namespace Kingdee.BOS.ServiceHelper.Deploy
{
    public static class DeployMetaServiceHelper
    {
        public static Core.Deploy.AbstractDeployMetaInfo Load(Context ctx, int modelTypeId, string formId)
        {
            return HostDb.Query(ctx, "SELECT FVERSION, FKERNELXML FROM T_META_OBJECTTYPE WHERE FID=@id AND FMODELTYPEID=@type",
                    new[] { new SqlParam("@id", KDDbType.String, formId), new SqlParam("@type", KDDbType.String, modelTypeId) }).Rows.Cast<DataRow>()
                .Select(r => new Core.Deploy.AbstractDeployMetaInfo { FormId = formId, ModelTypeId = modelTypeId, Version = r[0] as string, KernelXml = r[1] as string }).FirstOrDefault();
        }
    }
}
