// Stand-in for the host platform: its JSON objects (Kingdee.BOS.JSON).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

        public void Put(string key, object value)
        {
            this[key] = value;
        }

        /// <summary>The value of the key as a T, or the default when the key is missing or null.</summary>
        public T GetValue<T>(string key, T defaultValue)
        {
            object value = this[key];
            if (value is JToken) value = FromToken((JToken)value);
            if (value == null) return defaultValue;
            return value is T ? (T)value : (T)System.Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        public string ToJSONString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public T ConvertToObject<T>()
        {
            return JsonConvert.DeserializeObject<T>(ToJSONString());
        }

        /// <summary>The JSON text as a JSONObject; blank text is an empty one.</summary>
        public static JSONObject Parse(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? new JSONObject() : (JSONObject)FromToken(JToken.Parse(json));
        }

        /// <summary>The JSON text as a JSONObject (its objects JSONObjects, its arrays JSONArrays), or the default when it is no object.</summary>
        public static JSONObject Parse(string json, JSONObject defaultValue)
        {
            try
            {
                return FromToken(JToken.Parse(json)) as JSONObject ?? defaultValue;
            }
            catch (JsonException)
            {
                return defaultValue;
            }
            catch (System.ArgumentNullException)
            {
                return defaultValue;
            }
        }

        internal static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var result = new JSONObject();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        result[property.Name] = FromToken(property.Value);
                    }
                    return result;
                case JTokenType.Array:
                    var array = new JSONArray();
                    array.AddRange(token.Select(FromToken));
                    return array;
                default:
                    return ((JValue)token).Value;
            }
        }
    }

    public class JSONArray : List<object>
    {
    }

    public static class KDObjectConverter
    {
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
