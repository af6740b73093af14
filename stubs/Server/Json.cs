// Plain stand-in for the product's server: not the real service. JSON read into plain objects
// and written back, so every handler works on the request as it came.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ServerStandIn
{
    /// <summary>A JSON object that keeps the order its members were added in.</summary>
    public sealed class Obj : List<KeyValuePair<string, object>>
    {
        public void Add(string key, object value) { Add(new KeyValuePair<string, object>(key, value)); }
    }

    /// <summary>
    /// JSON as plain values: Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool, null.
    /// Reading goes through the framework's JSON reader; writing is done here.
    /// </summary>
    public static class Json
    {
        public static object Parse(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(data, XmlDictionaryReaderQuotas.Max))
                return FromXml(XElement.Load(reader));
        }

        public static object Parse(string text) { return Parse(Encoding.UTF8.GetBytes(text ?? "")); }

        private static object FromXml(XElement e)
        {
            switch ((string)e.Attribute("type") ?? "string")
            {
                case "object":
                    var d = new Dictionary<string, object>();
                    foreach (XElement c in e.Elements()) d[(string)c.Attribute("item") ?? c.Name.LocalName] = FromXml(c);
                    return d;
                case "array": return e.Elements().Select(FromXml).ToList();
                case "number": return double.Parse(e.Value, CultureInfo.InvariantCulture);
                case "boolean": return e.Value == "true";
                case "null": return null;
                default: return e.Value;
            }
        }

        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v)
        {
            if (v == null) sb.Append("null");
            else if (v is string s) Quote(sb, s);
            else if (v is bool b) sb.Append(b ? "true" : "false");
            else if (v is double || v is float || v is decimal) sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is int || v is long) sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
            else if (v is IEnumerable<KeyValuePair<string, object>> o)
            {
                sb.Append('{');
                bool first = true;
                foreach (var kv in o) { if (!first) sb.Append(','); first = false; Quote(sb, kv.Key); sb.Append(':'); Write(sb, kv.Value); }
                sb.Append('}');
            }
            else if (v is IEnumerable list)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in list) { if (!first) sb.Append(','); first = false; Write(sb, x); }
                sb.Append(']');
            }
            else Quote(sb, v.ToString());
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        // ---- access to parsed values

        public static string S(this Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        public static Dictionary<string, object> O(this Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object v) ? v as Dictionary<string, object> : null;
        }

        public static List<object> A(this Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object v) && v is List<object> l ? l : new List<object>();
        }

        public static List<string> Strings(this Dictionary<string, object> d, string key)
        {
            return d.A(key).Where(x => x != null).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
        }

        public static bool B(this Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object v) && v is bool b && b;
        }

        public static int? I(this Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object v) && v is double n ? (int?)n : null;
        }
    }
}
