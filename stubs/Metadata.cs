// Stand-in for the host platform: its metadata objects. A form's metadata names its entities: the head
// entity (its table and fields) and its entries (child tables, whose rows a record holds under a
// property). The metadata store keeps each object as XML in T_META_OBJECTTYPE.FKERNELXML, where an
// element with a TableName is a table and the elements under it with a FieldName are its columns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public abstract class AbstractElement
    {
        /// <summary>Whether a save turns element ids into keys; the stand-in's elements are known by their keys.</summary>
        public static bool _bUpdateIdToKey;
    }

    public abstract class AbstractBusinessMetadata
    {
        [XmlIgnore]
        public bool _bUpdateIdToKey;

        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int ModelTypeId { get; set; }

        [XmlAttribute]
        public string SubSystemId { get; set; }

        /// <summary>The object this one inherits from, or extends.</summary>
        [XmlAttribute]
        public string BaseObjectId { get; set; }

        [XmlAttribute]
        public bool IsExtension { get; set; }

        /// <summary>The ISV (developer) that owns the object.</summary>
        [XmlAttribute]
        public string IsvId { get; set; }
    }

    public class FormMetadata : AbstractBusinessMetadata
    {
        public FormMetadata()
        {
            BusinessInfo = new BusinessInfo();
            Layouts = new List<LayoutInfo>();
        }

        public BusinessInfo BusinessInfo { get; set; }

        [XmlElement("Layout")]
        public List<LayoutInfo> Layouts { get; set; }
    }

    public class LayoutInfo
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Name { get; set; }
    }

    public class Form
    {
        public Form()
        {
            Name = new LocaleValue();
        }

        [XmlAttribute]
        public string Id { get; set; }

        public LocaleValue Name { get; set; }

        /// <summary>1 when the form's operations are under permission control.</summary>
        [XmlAttribute]
        public int SupportPermissionControl { get; set; }

        /// <summary>The form's plug-ins: "type, assembly" names separated by ';'.</summary>
        [XmlAttribute]
        public string PlugIns { get; set; }

        [XmlAttribute]
        public string SubsysId { get; set; }

        [XmlAttribute]
        public int ElementType { get; set; }
    }

    /// <summary>A text in each language, by LCID.</summary>
    public class LocaleValue
    {
        public LocaleValue()
        {
            Texts = new List<LocaleText>();
        }

        [XmlElement("Text")]
        public List<LocaleText> Texts { get; set; }

        public string this[int lcid]
        {
            get { return Texts.Where(t => t.Lcid == lcid).Select(t => t.Value).FirstOrDefault(); }
        }
    }

    public class LocaleText
    {
        [XmlAttribute]
        public int Lcid { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class BusinessInfo
    {
        public BusinessInfo()
        {
            Entities = new List<Entity>();
            Operations = new List<FormOperation>();
            BarItems = new List<BarElement.BarItem>();
            Controls = new List<FormControl>();
        }

        public Form Form { get; set; }

        [XmlElement("Entity")]
        public List<Entity> Entities { get; set; }

        [XmlElement("Operation")]
        public List<FormOperation> Operations { get; set; }

        /// <summary>The menu: each item runs an operation or opens a form.</summary>
        [XmlElement("BarItem")]
        public List<BarElement.BarItem> BarItems { get; set; }

        /// <summary>The buttons, and the states of controls that are not enabled or not shown.</summary>
        [XmlElement("Control")]
        public List<FormControl> Controls { get; set; }

        /// <summary>The head entity: the one that belongs to no other.</summary>
        internal Entity Head
        {
            get { return Entities.First(e => e.ParentKey == null); }
        }

        public Form GetForm()
        {
            return Form;
        }

        public Entity GetEntity(string key)
        {
            Entity entity = Entities.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entity != null) entity.Owner = this;
            return entity;
        }

        /// <summary>The type of the form's records: its head entity's, with the entries' types under it.</summary>
        public DynamicObjectType GetDynamicObjectType()
        {
            return GetEntity(Head.Key).DynamicObjectType;
        }
    }

    public class FormControl
    {
        public FormControl()
        {
            Enabled = true;
            Visible = true;
        }

        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlAttribute]
        public bool Visible { get; set; }
    }

    /// <summary>An operation of the form, and the status (of its BillStatus field) it leaves a bill in, if any.</summary>
    public class FormOperation
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string ToStatus { get; set; }
    }

    public class Entity
    {
        public Entity()
        {
            PrimaryKey = "FID";
            Fields = new List<Field>();
        }

        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string TableName { get; set; }

        [XmlAttribute]
        public string PrimaryKey { get; set; }

        /// <summary>For an entry: the entity it belongs to, the column that holds that entity's key, and the property that holds its rows.</summary>
        [XmlAttribute]
        public string ParentKey { get; set; }

        [XmlAttribute]
        public string ForeignKey { get; set; }

        [XmlAttribute]
        public string EntryProperty { get; set; }

        [XmlElement("Field")]
        public List<Field> Fields { get; set; }

        [XmlIgnore]
        internal BusinessInfo Owner { get; set; }

        [XmlIgnore]
        public DynamicObjectType DynamicObjectType
        {
            get
            {
                var type = new DynamicObjectType(Key) { TableName = TableName, PrimaryKey = PrimaryKey, ForeignKey = ForeignKey };
                foreach (Field each in Fields)
                {
                    type.Properties[each.Key] = each.FieldName;
                }
                foreach (Entity entry in Owner == null ? new List<Entity>() : Owner.Entities.Where(e => e.ParentKey == Key))
                {
                    type.Entries[entry.EntryProperty ?? entry.Key] = Owner.GetEntity(entry.Key).DynamicObjectType;
                }
                return type;
            }
        }
    }

    public class Field
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string FieldName { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>The kind of field (Text, Base, Lookup, Combo, DateTime, ...).</summary>
        [XmlAttribute]
        public string FieldType { get; set; }

        /// <summary>The object a base-data or lookup field refers to.</summary>
        [XmlAttribute]
        public string LookupObject { get; set; }

        [XmlAttribute]
        public string DefaultValue { get; set; }

        [XmlAttribute]
        public bool MustInput { get; set; }
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
    }

    public class LookUpObject
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int ModelTypeId { get; set; }

        public string LookupClassId { get; set; }
    }

    /// <summary>Which objects a lookup list holds: those of a lookup class and a subsystem, when given.</summary>
    public class LookUpObjectFilter
    {
        public string LookupClassId { get; set; }

        public string SubSystemId { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    /// <summary>An ISV: a developer that owns metadata.</summary>
    public class ISV
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ElementMetadata
{
    public class DomainModel
    {
        public DomainModel()
        {
            ElementGroups = new List<ElementGroup>();
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string ImgKey { get; set; }

        public string DesignerClass { get; set; }

        public List<ElementGroup> ElementGroups { get; set; }
    }

    public class ElementGroup
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.BarElement
{
    /// <summary>A menu bar template: its items.</summary>
    public class BarDataManager
    {
        public BarDataManager()
        {
            BarItems = new List<BarItem>();
        }

        public List<BarItem> BarItems { get; set; }
    }

    public class BarItem
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string Caption { get; set; }

        /// <summary>The form operation the item runs (Save, Delete, Submit, Audit or one the form declares).</summary>
        [XmlAttribute]
        public string Operation { get; set; }

        /// <summary>The form the item opens, as a child page.</summary>
        [XmlAttribute]
        public string OpenFormId { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.SystemElement
{
    public class ConsoleSubFunc
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class ConsoleDetailFunc
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string ObjectId { get; set; }
    }

    /// <summary>A form, and whether it is published to the menu (under a sub-function of the console).</summary>
    public class MenuPublishInfo
    {
        public string FormId { get; set; }

        public string FormName { get; set; }

        public string SubFuncId { get; set; }

        public bool IsPublished { get; set; }
    }

    public class FormValidationType
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}

namespace Kingdee.BOS.Core.Designer
{
    public class IDEOperateResult
    {
        public bool Successful { get; set; }

        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    /// <summary>The fields of a form that a filter can use.</summary>
    public class FilterMetaData
    {
        public string FormId { get; set; }

        public List<Metadata.Field> Fields { get; set; }
    }
}

namespace Kingdee.BOS.Core.Deploy
{
    /// <summary>What a deployment replaces of an object: its metadata as stored, with its version.</summary>
    public class AbstractDeployMetaInfo
    {
        public string FormId { get; set; }

        public int ModelTypeId { get; set; }

        public string Version { get; set; }

        public string KernelXml { get; set; }
    }
}
