using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Small JSON facade over System.Text.Json: documents come back as plain .NET values
    /// (<see cref="IDictionary{TKey,TValue}"/> objects, <see cref="List{T}"/> arrays, string,
    /// double, bool, null) so callers need no JSON types of their own.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>Parse a JSON document. Throws <see cref="FormatException"/> on bad input.</summary>
        public static object Parse(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                    return ToValue(doc.RootElement);
            }
            catch (JsonException ex)
            {
                throw new FormatException("Invalid JSON: " + ex.Message, ex);
            }
        }

        /// <summary>Write dictionaries, lists, strings, numbers and bools as JSON; numbers stay numbers.</summary>
        public static string Serialize(object value)
        {
            return JsonSerializer.Serialize(value);
        }

        /// <summary>The string at <paramref name="key"/>; a number or bool comes back as invariant text.
        /// A missing key, a null value or a null dictionary gives <paramref name="def"/>.</summary>
        public static string GetString(IDictionary<string, object> d, string key, string def = null)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return def;
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>The number at <paramref name="key"/> (a numeric string also counts), else <paramref name="def"/>.</summary>
        public static decimal GetDecimal(IDictionary<string, object> d, string key, decimal def)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return def;
            try
            {
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return def;
            }
        }

        private static object ToValue(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (JsonProperty p in e.EnumerateObject()) obj[p.Name] = ToValue(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray()) list.Add(ToValue(item));
                    return list;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
