// Stand-in for the host platform: its JSON objects (Kingdee.BOS.JSON).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.JSON
{
    /// <summary>A JSON object; a missing key reads as null. Read from JSON, its objects and arrays are JSONObjects and JSONArrays.</summary>
    [JsonConverter(typeof(JSONConverter))]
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

        /// <summary>The value of the key as a T when it is present, or the default.</summary>
        public bool TryGetValue<T>(string key, T defaultValue, out T value)
        {
            bool present = ContainsKey(key);
            value = present ? GetValue(key, defaultValue) : defaultValue;
            return present;
        }

        public bool GetBool(string key)
        {
            return GetValue(key, false);
        }

        public string GetString(string key)
        {
            return GetValue(key, "");
        }

        public string ToJSONString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>The object as JSON text.</summary>
        public override string ToString()
        {
            return ToJSONString();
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

        /// <summary>The token's objects as JSONObjects and arrays as JSONArrays; an object in an array stays a JObject when asked.</summary>
        internal static object FromToken(JToken token, bool keepJObjectsInArrays = false)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var result = new JSONObject();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        result[property.Name] = FromToken(property.Value, keepJObjectsInArrays);
                    }
                    return result;
                case JTokenType.Array:
                    var array = new JSONArray();
                    array.AddRange(token.Select(t => keepJObjectsInArrays && t is JObject ? t : FromToken(t, keepJObjectsInArrays)));
                    return array;
                default:
                    return ((JValue)token).Value;
            }
        }
    }

    [JsonConverter(typeof(JSONConverter))]
    public class JSONArray : List<object>
    {
    }

    internal class JSONConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(JSONObject) || objectType == typeof(JSONArray);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // a converter that the caller passes for the type reads it (as it would without this attribute's converter)
            JsonConverter passed = serializer.Converters.FirstOrDefault(c => c.CanConvert(objectType));
            if (passed != null) return passed.ReadJson(reader, objectType, existingValue, serializer);
            return reader.TokenType == JsonToken.Null ? null : JSONObject.FromToken(JToken.Load(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new System.NotSupportedException();
        }
    }

    public static class KDObjectConverter
    {
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static object DeserializeObject(string json, System.Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>A value (as the client's JSON gave it) as the type a method's parameter has.</summary>
        public static object ConvertObjectToType(object value, System.Type type, System.Web.Script.Serialization.JavaScriptSerializer serializer)
        {
            if (value == null) return type.IsValueType ? System.Activator.CreateInstance(type) : null;
            return type.IsInstanceOfType(value) ? value : JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value), type);
        }
    }
}
