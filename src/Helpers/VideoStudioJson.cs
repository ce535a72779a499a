/*
 * Converts between request payloads, stored record values and plain CLR values using
 * System.Text.Json, and also accepts Newtonsoft JToken inputs. ToElement turns incoming objects
 * into detached JsonElements, which Read<T> then deserialises with the shared Options, while ToClr
 * turns JsonElements into nested dictionaries, lists, strings, decimals and bools. Rows read from
 * the store go through Normalize, which sends only the listed JSON columns through ParseStored.
 * The To* helpers coerce loosely typed values to scalars with fallbacks, and TryConvert maps a
 * JsonElement to the value an attribute type expects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dorravel.Workspace.Abstractions.Providers.Database;
using Newtonsoft.Json.Linq;

namespace Dorravel.Workspace.App.VideoStudio.Helpers
{
    public static class VideoStudioJson
    {
        /// <summary>
        /// Shared by Read&lt;T&gt; and Serialize. AllowReadingFromString lets "30" fill an int
        /// property, and no naming policy is set, so serialised property names keep their declared
        /// casing.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        /// <summary>
        /// Any CLR payload value (string, number, bool, dictionary, list, null, or an
        /// existing JsonElement) as a detached JsonElement.
        /// </summary>
        public static JsonElement ToElement(this object obj)
        {
            // Each early branch clones its element, so the result stays valid after the source
            // JsonDocument is disposed; a null input becomes a JSON null element.
            if (obj is null) return JsonDocument.Parse("null").RootElement.Clone();
            if (obj is JsonElement element) return element.Clone();
            if (obj is JsonDocument doc) return doc.RootElement.Clone();
            // A JToken is written out as compact JSON text and then reparsed.
            if (obj is JToken newtonsoftToken) return JsonDocument.Parse(newtonsoftToken.ToString(Newtonsoft.Json.Formatting.None)).RootElement.Clone();
            return JsonSerializer.SerializeToElement(obj, Options);
        }

        /// <summary>
        /// Deserialise a payload value into a strongly-typed request object.
        /// </summary>
        public static T Read<T>(this object obj)
        {
            try
            {
                var element = ToElement(obj);
                // A JSON null gives default(T): null for a reference type, 0 for an int.
                if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined) return default;
                return JsonSerializer.Deserialize<T>(element, Options);
            }
            catch (Exception ex)
            {
                // Any failure, such as malformed JSON or a type mismatch, is logged to the console
                // and returned as default(T), so callers cannot tell a bad payload from an absent
                // one.
                Console.WriteLine($"[VideoStudio] Payload deserialisation failed for {typeof(T).Name}: {ex.Message}");
                return default;
            }
        }

        /// <summary>
        /// Convert a JSON element into plain CLR values. Integers are widened to
        /// decimal to match the provider's long/decimal numeric convention.
        /// </summary>
        public static object ToClr(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // Property names keep their case, and when a name repeats, the later value
                    // overwrites the earlier one.
                    var obj = new Dictionary<string, object>();
                    foreach (var property in element.EnumerateObject())
                        obj[property.Name] = ToClr(property.Value);
                    return obj;
                case JsonValueKind.Array:
                    return element.EnumerateArray().Select(ToClr).ToList();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Integers come back as decimal (42 gives 42m), and a fractional number such
                    // as 1.5 goes through GetDecimal, so callers never receive int, long or double
                    // from this method.
                    return element.TryGetInt64(out var longVal) ? (object)(decimal)longVal : element.GetDecimal();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Parse a value read out of a record. Stored columns deserialise to
        /// JsonElement or JToken; a value stored as raw JSON text is parsed
        /// here. Values that are not JSON are returned untouched.
        /// </summary>
        public static object ParseStored(object value)
        {
            if (value is null || value is DBNull) return null;
            if (value is JsonElement element) return ToClr(element);
            if (value is JToken token) return ToClr(ToElement(token));
            if (value is string text)
            {
                // Blank or whitespace-only text becomes null rather than an empty string.
                if (string.IsNullOrWhiteSpace(text)) return null;
                try
                {
                    // Any text that parses as JSON is converted, so "42" becomes 42m and "true"
                    // becomes true. Text such as hello fails to parse and is returned unchanged by
                    // the catch.
                    var parsed = JsonDocument.Parse(text).RootElement.Clone();
                    // A JSON string that itself looks like JSON was double-encoded
                    // ("\"{...}\""). Unwrap one more level.
                    if (parsed.ValueKind == JsonValueKind.String)
                    {
                        var inner = parsed.GetString();
                        // For example, "\"[1,2]\"" first parses to the string "[1,2]", which is
                        // parsed again into a list of 1m and 2m. If that inner parse throws, the
                        // catch returns the original text.
                        if (!string.IsNullOrWhiteSpace(inner)
                            && (inner.TrimStart().StartsWith("{") || inner.TrimStart().StartsWith("[")))
                            return ToClr(JsonDocument.Parse(inner).RootElement);
                    }
                    return ToClr(parsed);
                }
                catch
                {
                    return text;
                }
            }
            // Other types, such as numbers or dates the provider has already typed, pass through
            // unchanged.
            return value;
        }

        public static string Serialize(this object value) => JsonSerializer.Serialize(value, Options);

        /// <summary>
        /// Turn a folder data payload into a list of row dictionaries:
        /// an object, or an array of objects.
        /// </summary>
        public static List<Dictionary<string, object>> Rows(object data)
        {
            if (data is null) return new List<Dictionary<string, object>>();
            if (data is Dictionary<string, object> single) return new List<Dictionary<string, object>> { single };
            // Only items that are exactly Dictionary<string, object> are kept, and other items are
            // dropped. A string is not an IEnumerable<object>, so it yields an empty list.
            if (data is IEnumerable<object> many) return many.OfType<Dictionary<string, object>>().ToList();
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Return a copy of a raw record with its structured columns parsed.
        /// Only the listed JSON columns are touched, so a text column holding
        /// opaque JSON text is never mistaken for a structured value.
        /// </summary>
        public static Dictionary<string, object> Normalize(Dictionary<string, object> row, ISet<string> jsonColumns)
        {
            // A new dictionary is built, so the input row is left unchanged; its keys use the
            // default string comparer, whatever comparer the input used.
            var result = new Dictionary<string, object>();
            foreach (var pair in row)
            {
                // Membership follows jsonColumns' own comparer. A column not in that set only has
                // DBNull replaced by null and otherwise keeps its value.
                result[pair.Key] = jsonColumns.Contains(pair.Key) ? ParseStored(pair.Value) : (pair.Value is DBNull ? null : pair.Value);
            }
            return result;
        }

        /// <summary>
        /// A missing key and a stored null both give null.
        /// </summary>
        public static object Get(IDictionary<string, object> row, string key)
            => row.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// Extract the created row's Guid from an insert result, whose shape is
        /// provider-dependent.
        /// </summary>
        public static Guid? InsertedId(object data)
        {
            switch (data)
            {
                case null:
                    return null;
                case Guid guid:
                    return guid;
                // A string that does not parse falls through to the default case, fails again and
                // yields null.
                case string text when Guid.TryParse(text, out var parsed):
                    return parsed;
                case JsonElement element:
                    // The element is first converted by ToClr and then examined again. A JSON
                    // object becomes a dictionary whose first entry is a key/value pair, which
                    // does not parse as a Guid, so the result is null.
                    return InsertedId(ToClr(element));
                case IEnumerable enumerable when data is not string:
                    // Only the first item is checked, because the break leaves the loop whether or
                    // not that item held an id; in ["x", guid] the guid is never reached.
                    foreach (var item in enumerable)
                    {
                        var id = InsertedId(item);
                        if (id is not null) return id;
                        break;
                    }
                    return null;
                default:
                    return Guid.TryParse(data.ToString(), out var fromText) ? fromText : (Guid?)null;
            }
        }

        public static Guid? ToGuid(object value)
        {
            if (value is null) return null;
            // Guid.Empty, whether boxed or parsed from text, gives null.
            if (value is Guid guid) return guid == Guid.Empty ? null : guid;
            return Guid.TryParse(value.ToString(), out var parsed) && parsed != Guid.Empty ? parsed : null;
        }

        public static string ToText(object value)
        {
            string text;
            switch (value)
            {
                case null:
                    text = null;
                    break;
                case JsonElement element:
                    // A JSON string gives its content and JSON null gives null. Any other kind
                    // gives its raw JSON text, so 5 gives "5" and an object gives its JSON text.
                    text = element.ValueKind == JsonValueKind.String ? element.GetString() : (element.ValueKind == JsonValueKind.Null ? null : element.GetRawText());
                    break;
                default:
                    text = value.ToString();
                    break;
            }
            // Whitespace-only text counts as missing, and kept text is trimmed, so "  ab " gives
            // "ab".
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Convert a CLR value to int32, treating anything unparseable as the
        /// fallback. JSON numbers arrive as decimal, so int properties must
        /// not be assigned directly.
        /// </summary>
        public static int ToInt(object value, int fallback = 0)
        {
            switch (value)
            {
                case null: return fallback;
                case int i: return i;
                case long l: return (int)l;
                // The casts truncate toward zero, so 2.9m gives 2 and -2.9m gives -2.
                case decimal m: return (int)m;
                case double d: return (int)d;
                // Text is parsed with NumberStyles.Any and the invariant culture, so "1,234" gives
                // 1234 and "7.8" gives 7. Text that cannot be parsed gives the fallback.
                default: return decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? (int)parsed : fallback;
            }
        }

        public static long ToLong(object value, long fallback = 0)
        {
            switch (value)
            {
                case null: return fallback;
                case long l: return l;
                case int i: return i;
                case decimal m: return (long)m;
                case double d: return (long)d;
                // Text goes through ToText first, so a JsonElement string such as "12.7" is read
                // from its content and gives 12.
                default: return decimal.TryParse(ToText(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? (long)parsed : fallback;
            }
        }

        public static decimal ToDecimal(object value, decimal fallback = 0)
        {
            switch (value)
            {
                case null: return fallback;
                case decimal m: return m;
                case long l: return l;
                case int i: return i;
                case double d: return (decimal)d;
                case float f: return (decimal)f;
                // Uses the same text rule as ToLong but with no truncation, so "12.7" gives 12.7m.
                default: return decimal.TryParse(ToText(value), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
            }
        }

        public static bool ToBool(object value, bool fallback = false)
        {
            switch (value)
            {
                case null: return fallback;
                case bool b: return b;
                // bool.TryParse ignores case and surrounding whitespace, so " TRUE " gives true,
                // while "1" or "yes" give the fallback.
                default: return bool.TryParse(value.ToString(), out var parsed) ? parsed : fallback;
            }
        }

        /// <summary>
        /// Parse a value into a UTC DateTime. Provider rows return dates as
        /// Kind=Utc or Local depending on the store's timezone, so they are
        /// normalised to UTC before serialisation.
        /// </summary>
        public static DateTime? ToDate(object value)
        {
            switch (value)
            {
                case null: return null;
                // A Local value is converted to UTC. An Unspecified value is taken to be UTC
                // already and is only relabelled, with no shift.
                case DateTime dt: return DateTime.SpecifyKind(dt.Kind == DateTimeKind.Unspecified ? dt : dt.ToUniversalTime(), DateTimeKind.Utc);
                case DateTimeOffset dto: return dto.UtcDateTime;
                default:
                    var text = ToText(value);
                    // Text without an offset is assumed to be UTC. Text with an offset such as
                    // "+02:00" is shifted to UTC, which is two hours earlier.
                    return text is not null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                        ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                        : (DateTime?)null;
            }
        }

        /// <summary>
        /// Convert an analysis value to the CLR value expected by the declared
        /// attribute type. Returns false when the value cannot be represented.
        /// </summary>
        public static bool TryConvert(AttributeDataType type, JsonElement value, out object result)
        {
            result = null;
            // JSON null or undefined is accepted for every attribute type, with a null result.
            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined) return true;
            // text is set only for JSON strings. For numbers, objects and arrays it stays null, so
            // the blank-text checks below report those values as not convertible.
            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            switch (type)
            {
                case AttributeDataType.ShortText:
                case AttributeDataType.LongText:
                    // Non-string values are stored as raw JSON text, so 12 becomes "12".
                    result = value.ValueKind == JsonValueKind.String ? text : value.GetRawText();
                    // ShortText keeps at most the first 256 characters; LongText is never cut.
                    if (type == AttributeDataType.ShortText && result is string shortText && shortText.Length > 256)
                        result = shortText.Substring(0, 256);
                    return true;
                case AttributeDataType.Json:
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        // Prefer genuine JSON; otherwise wrap the string as a JSON string value.
                        if (string.IsNullOrWhiteSpace(text)) return true;
                        // Text that parses as JSON is kept as it is; any other text is stored as a
                        // JSON string literal, so hello becomes "\"hello\"".
                        try { JsonDocument.Parse(text); result = text; }
                        catch { result = JsonSerializer.Serialize(text); }
                        return true;
                    }
                    // Numbers, booleans, objects and arrays are kept as their raw JSON text.
                    result = value.GetRawText();
                    return true;
                case AttributeDataType.Number:
                    if (value.ValueKind == JsonValueKind.Number)
                    {
                        // Math.Round rounds half to even, so 2.5 gives 2 and 3.5 gives 4. A number
                        // outside the 32-bit range is rejected.
                        if (!value.TryGetDecimal(out var exact) || Math.Round(exact) is < int.MinValue or > int.MaxValue) return false;
                        result = (int)Math.Round(exact);
                        return true;
                    }
                    // A blank string succeeds with a null result. A number held in text, such as
                    // "3.5", is rounded to 4 and range-checked the same way as a JSON number.
                    if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                    if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) && Math.Round(number) is >= int.MinValue and <= int.MaxValue)
                    {
                        result = (int)Math.Round(number);
                        return true;
                    }
                    return false;
                case AttributeDataType.Boolean:
                    if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                    {
                        result = value.GetBoolean();
                        return true;
                    }
                    // Also accepts the strings "true" and "false" in any case. Other text fails,
                    // except blank text, which succeeds with a null result.
                    if (bool.TryParse(text, out var flag)) { result = flag; return true; }
                    return string.IsNullOrWhiteSpace(text) && value.ValueKind == JsonValueKind.String;
                case AttributeDataType.DateTime:
                    if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                    // Parsed the same way as the text branch of ToDate: no offset means UTC, and
                    // an offset is converted to UTC.
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
                    {
                        result = DateTime.SpecifyKind(when, DateTimeKind.Utc);
                        return true;
                    }
                    return false;
                case AttributeDataType.Identifier:
                    if (string.IsNullOrWhiteSpace(text)) return value.ValueKind == JsonValueKind.String;
                    if (Guid.TryParse(text, out var id))
                    {
                        // Guid.Empty parses successfully but is stored as null, in line with
                        // ToGuid.
                        result = id == Guid.Empty ? null : (object)id;
                        return true;
                    }
                    return false;
                default:
                    // Any other attribute type gets the ToClr shape (dictionaries, lists,
                    // decimals), and conversion always succeeds.
                    result = ToClr(value);
                    return true;
            }
        }

        // Case-insensitive object property lookup for analysis output.
        public static string Prop(this JsonElement element, string name)
        {
            // Returns the first property whose name matches in any case. If that property is not a
            // string, the result is null even when a later property would match. A non-object
            // element makes EnumerateObject throw.
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()?.Trim() : null;
            }
            return null;
        }

        public static List<JsonElement> Array(JsonElement element, string name)
        {
            foreach (var property in element.EnumerateObject())
            {
                // A matching name that holds a non-array is skipped and the search continues. When
                // nothing matches, an empty list is returned, never null.
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Array)
                    return property.Value.EnumerateArray().ToList();
            }
            return new List<JsonElement>();
        }
    }
}
