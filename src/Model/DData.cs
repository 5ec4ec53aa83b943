/*
 * A string-keyed bag that serves as both config row and message data. Its typed reads fall back to
 * a default, and it also supports deep copying and JSON conversion. DDataConverter reads every
 * JSON object as a DData, every array as an object[] and every scalar as the raw value Json.NET
 * read, so integers arrive as long; the Query methods convert on read. Writing goes key by key
 * through the same serializer, so nested bags pass through the converter again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ETModel
{
    /// <summary>
    /// A string-keyed bag of values, the data of every request, response and message. A missing key
    /// reads as the default, and values that came from JSON convert on reading.
    /// </summary>
    [JsonConverter(typeof(DDataConverter))]
    public class DData : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// The setters overwrite existing keys, and no method here removes a key.
        /// </summary>
        private readonly Dictionary<string, object> m_Values;

        public DData()
        {
            m_Values = new Dictionary<string, object>();
        }

        public DData(int capacity)
        {
            m_Values = new Dictionary<string, object>(capacity);
        }

        /// <summary>
        /// A two-argument call such as new DData("a", 1) binds to this constructor rather than the
        /// params form.
        /// </summary>
        public DData(string name, object obj) : this()
        {
            m_Values[name] = obj;
        }

        /// <summary>
        /// Key, value, key, value...
        /// </summary>
        public DData(params object[] kvs) : this(kvs.Length / 2)
        {
            // A trailing key without a value is dropped, so ("a", 1, "b") stores only a. A key
            // that is not a string makes the cast throw.
            for (int i = 0; i + 1 < kvs.Length; i += 2)
            {
                m_Values[(string)kvs[i]] = kvs[i + 1];
            }
        }

        /// <summary>
        /// An empty bag; every read gives a new one, so no receiver can change what another sees.
        /// </summary>
        public static DData Empty => new DData();

        public int Count => m_Values.Count;

        public object Query(string from)
        {
            // A null key returns null without reaching the dictionary, which would throw on it.
            return from != null && m_Values.TryGetValue(from, out object value) ? value : null;
        }

        public int QueryInt(string from, int defaultValue = 0)
        {
            object value = Query(from);
            // Strings, numbers and booleans are IConvertible, so "12" reads as 12 and a JSON 2.5
            // rounds to even, giving 2. A value outside int range throws OverflowException, and
            // non-numeric text throws FormatException. Missing keys and nested bags give
            // defaultValue.
            return value is IConvertible ? Convert.ToInt32(value) : defaultValue;
        }

        public long QueryLong(string from, long defaultValue = 0)
        {
            object value = Query(from);
            return value is IConvertible ? Convert.ToInt64(value) : defaultValue;
        }

        public bool QueryBoolean(string from, bool defaultValue = false)
        {
            object value = Query(from);
            // A number converts as true when it is nonzero; a text must be "true" or "false" in
            // any letter case, or it throws.
            return value is IConvertible ? Convert.ToBoolean(value) : defaultValue;
        }

        public string QueryString(string from, string defaultValue = null)
        {
            object value = Query(from);
            // Any value becomes text through ToString, so a long 5 reads as "5" and a nested bag
            // reads as its JSON.
            return value == null ? defaultValue : value.ToString();
        }

        public DData QueryData(string from)
        {
            // A value of another type gives null, just as a missing key does.
            return Query(from) as DData;
        }

        public int[] QueryIntArray(string from)
        {
            object value = Query(from);
            if (value is int[] array)
            {
                // An int[] stored by Set comes back as the same instance, so changing it changes
                // the bag.
                return array;
            }

            // Strings are excluded because they are IEnumerable of char. A JSON array arrives as
            // object[] of long and is converted into a new int[]. Anything else gives null, not an
            // empty array.
            return value is IEnumerable list && !(value is string) ? list.Cast<object>().Select(Convert.ToInt32).ToArray() : null;
        }

        public DData[] QueryDataArray(string from)
        {
            object value = Query(from);
            if (value is DData[] array)
            {
                return array;
            }

            // Elements that are not bags become null entries rather than being dropped.
            return value is IEnumerable list && !(value is string) ? list.Cast<object>().Select(v => v as DData).ToArray() : null;
        }

        public void Set(string key, object value)
        {
            m_Values[key] = value;
        }

        public void SetInt(string key, int value) => Set(key, value);

        public void SetLong(string key, long value) => Set(key, value);

        public void SetBoolean(string key, bool isTrue) => Set(key, isTrue);

        public void SetString(string key, string value) => Set(key, value);

        public void SetData(string key, DData data) => Set(key, data);

        /// <summary>
        /// Overwrites an existing key, unlike Dictionary.Add.
        /// </summary>
        public void Add(string key, object value) => Set(key, value);

        /// <summary>
        /// Copies d into this, nested bags and arrays of bags included, so that nothing nested is
        /// shared with d.
        /// </summary>
        public void CopyDeeply(DData d)
        {
            // Keys that are in this bag but not in d are kept; keys in both take d's value.
            foreach (KeyValuePair<string, object> kv in d)
            {
                m_Values[kv.Key] = CopyValue(kv.Value);
            }
        }

        private static object CopyValue(object value)
        {
            switch (value)
            {
                case DData data:
                    DData copy = new DData(data.Count);
                    copy.CopyDeeply(data);
                    return copy;
                // This case has to stay ahead of object[], because array covariance makes a
                // DData[] match object[] too. There it would come back as an object[].
                case DData[] datas:
                    return datas.Select(v => (DData)CopyValue(v)).ToArray();
                case List<DData> list:
                    return list.Select(v => (DData)CopyValue(v)).ToList();
                case object[] objects:
                    return objects.Select(CopyValue).ToArray();
                // Other arrays, such as int[], get a shallow clone, which is a full copy when the
                // elements are values.
                case Array array:
                    return array.Clone();
                default:
                    // Strings, boxed numbers and any other reference, such as a List<int>, are
                    // shared as they are.
                    return value;
            }
        }

        public static DData FromJson(string json)
        {
            // JSON null gives a null bag.
            return JsonConvert.DeserializeObject<DData>(json);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public override string ToString() => ToJson();

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Writes a DData as a JSON object; reads JSON objects as DData and arrays as arrays.
    /// </summary>
    public class DDataConverter : JsonConverter<DData>
    {
        public override void WriteJson(JsonWriter writer, DData value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<string, object> kv in value)
            {
                writer.WritePropertyName(kv.Key);
                serializer.Serialize(writer, kv.Value);
            }
            writer.WriteEndObject();
        }

        public override DData ReadJson(JsonReader reader, Type objectType, DData existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Expects a JSON object or null; an array makes FromToken return object[], and the
            // cast then throws InvalidCastException.
            return reader.TokenType == JsonToken.Null ? null : (DData)FromToken(JToken.Load(reader));
        }

        public static object FromToken(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    DData data = new DData(obj.Count);
                    foreach (JProperty property in obj.Properties())
                    {
                        data.Set(property.Name, FromToken(property.Value));
                    }
                    return data;
                case JArray array:
                    // Arrays become object[] even when every element is an object, so
                    // QueryDataArray and QueryIntArray convert element by element.
                    return array.Select(FromToken).ToArray();
                case JValue value:
                    // Scalars keep the types Json.NET gave them, such as long for integers, double
                    // for decimals, string and bool.
                    return value.Value;
                default:
                    // Any other token kind reads as null.
                    return null;
            }
        }
    }

    public class DDomain
    {
        public static string KEY(int index)
        {
            // KEY(3) gives "p3".
            return "p" + index;
        }
    }
}
