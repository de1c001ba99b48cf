// Stand-in for the host platform: its JSON objects (Kingdee.BOS.JSON).
using System.Collections.Generic;

namespace Kingdee.BOS.JSON
{
    /// <summary>A JSON object; a missing key reads as null.</summary>
    public class JSONObject : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }
    }

    public class JSONArray : List<object>
    {
    }
}
