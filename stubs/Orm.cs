// Stand-in for the host platform: its ORM's data objects (DynamicObject and its collection).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>A record: its values by property (column) name.</summary>
    [Serializable]
    public class DynamicObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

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
