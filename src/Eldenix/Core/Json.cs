using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Eldenix.Core
{
    /// <summary>
    /// The JSON the Eldenix messages need: objects as Dictionary&lt;string, object&gt;, arrays as
    /// List&lt;object&gt;, numbers as double, true/false as bool, strings and null.
    /// </summary>
    public static class Json
    {
        static readonly JsonSerializerOptions WriteOptions =
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>Throws on text that is not a JSON object.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            using (var doc = JsonDocument.Parse(text))
            {
                var obj = Convert(doc.RootElement) as Dictionary<string, object>;
                if (obj == null) throw new FormatException("Not a JSON object");
                return obj;
            }
        }

        static object Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) obj[p.Name] = Convert(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in e.EnumerateArray()) list.Add(Convert(item));
                    return list;
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        public static List<object> Arr(Dictionary<string, object> dict, string key)
        {
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value as List<object> : null;
        }

        public static string Str(Dictionary<string, object> dict, string key)
        {
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? Str(value) : null;
        }

        /// <summary>A string as it is, a bool as "true"/"false", a number in invariant text, else null.</summary>
        public static string Str(object value)
        {
            if (value is string s) return s;
            if (value is bool b) return b ? "true" : "false";
            if (value is double d) return d.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>A number, or numeric text read invariantly, else null.</summary>
        public static double? Num(object value)
        {
            if (value is double d) return d;
            double parsed;
            if (value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return parsed;
            return null;
        }

        /// <summary>True for true, the text "true" in any case, and a number other than 0.</summary>
        public static bool IsTrue(object value)
        {
            if (value is bool b) return b;
            if (value is string s) return string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
            if (value is double d) return d != 0;
            return false;
        }

        /// <summary>Compact JSON text.</summary>
        public static string Write(Dictionary<string, object> dict)
        {
            return JsonSerializer.Serialize(dict, WriteOptions);
        }
    }
}
