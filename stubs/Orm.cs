// Stand-in for the host platform: its ORM's data objects (DynamicObject and its collection) and their
// types. A type names the table its records are kept in, the primary-key column (the property "Id"),
// its properties (each kept in a column) and its entries (child records kept in a child table).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A record: its values by property (column) name.</summary>
    [Serializable]
    public class DynamicObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject()
        {
        }

        /// <summary>A new record of the type, with an empty collection for each of its entries.</summary>
        public DynamicObject(DynamicObjectType dynamicObjectType)
        {
            DynamicObjectType = dynamicObjectType;
            foreach (var entry in dynamicObjectType.Entries)
            {
                Values[entry.Key] = new DynamicObjectCollection();
            }
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public object this[string name]
        {
            get { return Values[name]; }
            set { Values[name] = value; }
        }
    }

    [Serializable]
    public class DynamicObjectCollection : Collection<DynamicObject>
    {
    }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    [Serializable]
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
            PrimaryKey = "FID";
            Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Entries = new Dictionary<string, DynamicObjectType>(StringComparer.OrdinalIgnoreCase);
        }

        public string Name { get; set; }

        public string TableName { get; set; }

        /// <summary>The primary-key column; a record holds its value as "Id".</summary>
        public string PrimaryKey { get; set; }

        /// <summary>The column of a child record that holds its parent's primary key.</summary>
        public string ForeignKey { get; set; }

        /// <summary>The columns of the properties, by property name.</summary>
        public Dictionary<string, string> Properties { get; private set; }

        /// <summary>The child types, by the name of the property that holds their records.</summary>
        public Dictionary<string, DynamicObjectType> Entries { get; private set; }

        /// <summary>The column of a property or of "Id"; a name that is neither stays as it is.</summary>
        internal string Column(string name)
        {
            string column;
            return name.Equals("Id", StringComparison.OrdinalIgnoreCase) ? PrimaryKey : Properties.TryGetValue(name, out column) ? column : name;
        }

        internal IEnumerable<KeyValuePair<string, string>> Columns
        {
            get { return new[] { new KeyValuePair<string, string>("Id", PrimaryKey) }.Concat(Properties.Where(p => !p.Value.Equals(PrimaryKey, StringComparison.OrdinalIgnoreCase))); }
        }
    }
}
