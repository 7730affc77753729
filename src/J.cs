using System;
using System.Collections.Generic;
using System.Globalization;

namespace RoCaptain
{
    /// <summary>
    /// Reading JSON without ceremony. Objects come back as Dictionary&lt;string, object&gt; and
    /// arrays as object[], as Store.Json gives them. Every reader is safe on null and on a value
    /// of another kind, so a caller can chain them over whatever a server or a plugin sent.
    /// </summary>
    static class J
    {
        /// <summary>Null for empty text or text that isn't JSON.</summary>
        public static object Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return Store.Json.DeserializeObject(text); }
            catch { return null; }
        }

        /// <summary>The value under key, or null when o is not an object or has no such key.</summary>
        public static object Get(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// A string as it is. A number is written out in the invariant culture, so an id sent as
        /// 123 reads the same as "123"; anything else gives null.
        /// </summary>
        public static string Str(object o, string key)
        {
            object v = Get(o, key);
            if (v is string) return (string)v;
            if (IsNumber(v)) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>A number as a double; 0 when missing or not a number.</summary>
        public static double Num(object o, string key)
        {
            object v = Get(o, key);
            return IsNumber(v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>True only for the JSON value true.</summary>
        public static bool Flag(object o, string key)
        {
            object v = Get(o, key);
            return v is bool && (bool)v;
        }

        static bool IsNumber(object v)
        {
            return v is int || v is long || v is decimal || v is double || v is float;
        }
    }
}
