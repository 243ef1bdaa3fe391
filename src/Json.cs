/*
 * Wraps JavaScriptSerializer: Write serializes a dictionary, ReadObject parses text and requires a
 * top-level object, and the accessors pull typed fields out of such an object. Required accessors
 * throw on an absent, null or mistyped value. The optional ones return null, or an empty array,
 * when the key is absent or null, but still throw on a wrong type.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Mineza.Launcher
{
    // JavaScriptSerializer turns JSON into nested Dictionary<string,object>
    // values, strings, decimals and object[]; the accessors below say what
    // shape each field has to be in, and a missing or mistyped one is a
    // FormatException.
    internal static class Json
    {
        public static string Write(IDictionary<string, object> value)
        {
            // A new serializer is created for each call, so no settings are shared between calls.
            return new JavaScriptSerializer().Serialize(value);
        }

        // A parse failure is a FormatException too, like a missing or
        // mistyped field. MaxJsonLength is raised past the serializer's
        // default ceiling.
        public static Dictionary<string, object> ReadObject(string json)
        {
            object value;
            try
            {
                value = new JavaScriptSerializer {
                        MaxJsonLength = int.MaxValue }.DeserializeObject(json);
            }
            catch (Exception ex) when (ex is ArgumentException
                || ex is InvalidOperationException)
            {
                throw new FormatException("not valid JSON", ex);
            }
            // A top-level array, string or number parses without error but is rejected here.
            Dictionary<string, object> obj = value as Dictionary<string, object>;
            if (obj == null) throw new FormatException("not a JSON object");
            return obj;
        }

        public static string String(Dictionary<string, object> obj, string key)
        {
            string value = OptionalString(obj, key);
            // An empty string counts as missing, unlike in OptionalString.
            if (value == null || value.Length == 0)
                throw new FormatException("\"" + key + "\" is missing or empty");
            return value;
        }

        public static string OptionalString(Dictionary<string, object> obj, string key)
        {
            object value;
            if (!obj.TryGetValue(key, out value) || value == null) return null;
            string s = value as string;
            if (s == null) throw new FormatException("\"" + key + "\" is not a string");
            return s;
        }

        public static long Long(Dictionary<string, object> obj, string key)
        {
            long? value = OptionalLong(obj, key);
            if (value == null) throw new FormatException("\"" + key + "\" is missing");
            return value.Value;
        }

        /// <summary>
        /// Numbers may arrive as int, long or decimal. A decimal converts only when it is whole and
        /// within long's range, so 3.5 or a value beyond long.MaxValue throws.
        /// </summary>
        public static long? OptionalLong(Dictionary<string, object> obj, string key)
        {
            object raw;
            if (!obj.TryGetValue(key, out raw) || raw == null) return null;
            if (raw is int) return (int)raw;
            if (raw is long) return (long)raw;
            if (raw is decimal)
            {
                decimal d = (decimal)raw;
                if (d == Math.Floor(d) && d >= long.MinValue && d <= long.MaxValue)
                    return (long)d;
            }
            throw new FormatException("\"" + key + "\" is not a whole number");
        }

        public static bool Boolean(Dictionary<string, object> obj, string key)
        {
            object raw;
            // Only a real JSON boolean is accepted; the string "true" or the number 1 throws.
            if (obj.TryGetValue(key, out raw) && raw is bool) return (bool)raw;
            throw new FormatException("\"" + key + "\" is missing or is not a boolean");
        }

        public static Dictionary<string, object> Object(
            Dictionary<string, object> obj, string key)
        {
            object raw;
            Dictionary<string, object> value;
            if (obj.TryGetValue(key, out raw) && (value = raw as Dictionary<string, object>) != null)
                return value;
            throw new FormatException("\"" + key + "\" is missing or is not an object");
        }

        public static object[] Array(Dictionary<string, object> obj, string key)
        {
            // Differs from OptionalArray only in rejecting an absent or null value.
            if (!obj.ContainsKey(key) || obj[key] == null)
                throw new FormatException("\"" + key + "\" is missing");
            return OptionalArray(obj, key);
        }

        public static object[] OptionalArray(Dictionary<string, object> obj, string key)
        {
            object raw;
            // Absent or null gives an empty array, so callers can loop without a null check.
            if (!obj.TryGetValue(key, out raw) || raw == null) return new object[0];
            object[] value = raw as object[];
            if (value == null) throw new FormatException("\"" + key + "\" is not an array");
            return value;
        }
    }
}
