// Stand-in for the Unity engine: field-based JSON with Unity's serialization rules, on System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// JSON as Unity's serializer sees an object: its public instance fields (not properties,
    /// not static, readonly or [NonSerialized] ones) of supported types — numbers, bools,
    /// strings, enums (as numbers), arrays and List&lt;T&gt; of these, nested [Serializable]
    /// classes and structs, and the engine's value structs. A null string is written as "", a
    /// null array or list as [], a null nested class as an object of its defaults. Reading
    /// starts from a new instance (its field initializers run) and leaves fields whose key is
    /// missing as they are.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>Unity stops nesting classes at this depth.</summary>
        private const int MaxDepth = 10;

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The object's fields as compact JSON; null gives an empty string.</summary>
        public static string ToJson(object obj)
        {
            if (obj == null)
                return "";
            using MemoryStream stream = new MemoryStream();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(writer, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>A new T filled from the JSON object; an empty text gives the default.</summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default;
            Type type = typeof(T);
            // A type derived from UnityEngine.Object, such as a MonoBehaviour, passes this check
            // and is built with Activator in this stub, unlike Unity, whose FromJson throws an
            // ArgumentException for such types and needs FromJsonOverwrite instead.
            if (type.IsPrimitive || type == typeof(string) || type.IsArray || type.IsEnum)
                throw new ArgumentException("JSON must represent an object type.");
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                return (T)ReadObject(doc.RootElement, type, 0);
            }
        }

        // ---- which fields ----

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached))
                return cached;
            // Base class fields come first, as Unity writes them.
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                chain.Insert(0, t);
            List<FieldInfo> fields = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                // Only public fields are read here, so a private field marked [SerializeField] is
                // neither written nor read in this stub, unlike Unity, whose JsonUtility
                // serializes such fields as well.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !Supported(f.FieldType))
                        continue;
                    fields.Add(f);
                }
            }
            FieldInfo[] result = fields.ToArray();
            fieldCache[type] = result;
            return result;
        }

        private static bool Supported(Type type)
        {
            if (IsSimple(type))
                return true;
            Type element = ElementOf(type);
            if (element != null)
                return ElementOf(element) == null && Supported(element);
            return IsNested(type);
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type == typeof(string) || type.IsEnum;
        }

        /// <summary>The element type of an array or List&lt;T&gt;, else null.</summary>
        private static Type ElementOf(Type type)
        {
            if (type.IsArray && type.GetArrayRank() == 1)
                return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return type.GetGenericArguments()[0];
            return null;
        }

        /// <summary>A class or struct written as a nested object: [Serializable] ones and the engine's value structs.</summary>
        private static bool IsNested(Type type)
        {
            if (typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
                return false;
            if (type.IsValueType && type.Assembly == typeof(JsonUtility).Assembly)
                return true;
            return type.IsDefined(typeof(SerializableAttribute), false) && type != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(type);
        }

        // ---- writing ----

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            foreach (FieldInfo f in FieldsOf(type))
            {
                if (!IsSimple(f.FieldType) && ElementOf(f.FieldType) == null && depth + 1 > MaxDepth)
                    continue;
                writer.WritePropertyName(f.Name);
                WriteValue(writer, f.GetValue(obj), f.FieldType, depth + 1);
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            Type element = ElementOf(type);
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? "");
            }
            else if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type.IsEnum)
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (type == typeof(float))
            {
                WriteReal(writer, (float)value, ((float)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (type == typeof(double))
            {
                WriteReal(writer, (double)value, ((double)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (type == typeof(char))
            {
                writer.WriteNumberValue((int)(char)value);
            }
            else if (type.IsPrimitive)
            {
                if (type == typeof(ulong))
                    writer.WriteNumberValue((ulong)value);
                else
                    writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (element != null)
            {
                writer.WriteStartArray();
                if (value is IEnumerable items)
                {
                    foreach (object item in items)
                        WriteValue(writer, item, element, depth);
                }
                writer.WriteEndArray();
            }
            else
            {
                // A null nested class is written as a fresh one, as Unity never writes null for it.
                WriteObject(writer, value ?? Activator.CreateInstance(type, true), type, depth);
            }
        }

        private static void WriteReal(Utf8JsonWriter writer, double value, string text)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                writer.WriteStringValue(text);
            else
                writer.WriteRawValue(text);
        }

        // ---- reading ----

        private static object ReadObject(JsonElement json, Type type, int depth)
        {
            object obj = Activator.CreateInstance(type, true);
            if (depth > MaxDepth)
                return obj;
            foreach (FieldInfo f in FieldsOf(type))
            {
                if (!json.TryGetProperty(f.Name, out JsonElement value))
                    continue;
                if (TryRead(value, f.FieldType, depth + 1, out object read))
                    f.SetValue(obj, read);
            }
            return obj;
        }

        /// <summary>Converts a JSON value to the field's type; false when they do not fit, which leaves the field alone.</summary>
        private static bool TryRead(JsonElement json, Type type, int depth, out object result)
        {
            result = null;
            Type element = ElementOf(type);
            switch (json.ValueKind)
            {
                case JsonValueKind.String:
                    if (type == typeof(string))
                    {
                        result = json.GetString();
                        return true;
                    }
                    if (type == typeof(float) || type == typeof(double))
                    {
                        // Non-finite reals are written as strings.
                        if (double.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
                        {
                            result = Convert.ChangeType(real, type, CultureInfo.InvariantCulture);
                            return true;
                        }
                    }
                    return false;
                case JsonValueKind.Number:
                    if (!json.TryGetDouble(out double number))
                        return false;
                    if (type.IsEnum)
                    {
                        result = Enum.ToObject(type, json.TryGetInt64(out long whole) ? whole : (long)number);
                        return true;
                    }
                    if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                    {
                        result = Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
                        return true;
                    }
                    if (type == typeof(char))
                    {
                        result = (char)(int)number;
                        return true;
                    }
                    if (type.IsPrimitive && type != typeof(bool))
                    {
                        try
                        {
                            result = json.TryGetInt64(out long exact)
                                ? Convert.ChangeType(exact, type, CultureInfo.InvariantCulture)
                                : Convert.ChangeType(Math.Truncate(number), type, CultureInfo.InvariantCulture);
                            return true;
                        }
                        catch (OverflowException)
                        {
                            return false;
                        }
                    }
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (type != typeof(bool))
                        return false;
                    result = json.ValueKind == JsonValueKind.True;
                    return true;
                case JsonValueKind.Array:
                    if (element == null)
                        return false;
                    IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                    foreach (JsonElement item in json.EnumerateArray())
                    {
                        if (TryRead(item, element, depth, out object read))
                            list.Add(read);
                        else
                            list.Add(element.IsValueType ? Activator.CreateInstance(element) : null);
                    }
                    if (type.IsArray)
                    {
                        Array array = Array.CreateInstance(element, list.Count);
                        list.CopyTo(array, 0);
                        result = array;
                    }
                    else
                    {
                        result = list;
                    }
                    return true;
                case JsonValueKind.Object:
                    if (!IsNested(type))
                        return false;
                    result = ReadObject(json, type, depth);
                    return true;
                case JsonValueKind.Null:
                    if (type.IsValueType)
                        return false;
                    // Unity has no null arrays or lists: they read as empty.
                    if (element != null)
                    {
                        result = type.IsArray ? Array.CreateInstance(element, 0) : Activator.CreateInstance(type);
                        return true;
                    }
                    return type == typeof(string);
                default:
                    return false;
            }
        }
    }
}
