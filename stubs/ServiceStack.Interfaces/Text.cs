// Stand-in for the ServiceStack v3 ServiceStack.Text members called (JSON and JSV text, JsConfig, PrintDump, Fmt), handing on to Newtonsoft.Json.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ServiceStack.Text
{
    /// <summary>
    /// This enum has only two of the date modes; ServiceStack.Text v3 also offers DCJSCompatible,
    /// which has no counterpart here.
    /// </summary>
    public enum JsonDateHandler
    {
        /// <summary>"\/Date(ms+zone)\/"</summary>
        TimestampOffset,
        ISO8601
    }

    public enum JsonTimeSpanHandler
    {
        /// <summary>"PT1H30M"</summary>
        DurationFormat,
        /// <summary>"01:30:00"</summary>
        StandardFormat
    }

    /// <summary>
    /// Process-wide serializer settings; enums are written by name.
    /// </summary>
    public static class JsConfig
    {
        public static JsonDateHandler DateHandler = JsonDateHandler.TimestampOffset;
        public static JsonTimeSpanHandler TimeSpanHandler = JsonTimeSpanHandler.DurationFormat;
        public static bool ThrowOnDeserializationError = false;

        /// <summary>
        /// Settings for the current values; reading swallows errors unless ThrowOnDeserializationError.
        /// </summary>
        internal static JsonSerializerSettings Settings(bool reading = false)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateHandler == JsonDateHandler.ISO8601 ? DateFormatHandling.IsoDateFormat : DateFormatHandling.MicrosoftDateFormat,
                Error = (sender, e) => e.ErrorContext.Handled = reading && !ThrowOnDeserializationError,
            };
            settings.Converters.Add(new StringEnumConverter());
            if (TimeSpanHandler == JsonTimeSpanHandler.DurationFormat)
            {
                settings.Converters.Add(new DurationConverter());
            }
            return settings;
        }

        private class DurationConverter : JsonConverter<TimeSpan>
        {
            public override void WriteJson(JsonWriter writer, TimeSpan value, Newtonsoft.Json.JsonSerializer serializer)
            {
                writer.WriteValue(XmlConvert.ToString(value));
            }

            public override TimeSpan ReadJson(JsonReader reader, Type objectType, TimeSpan existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                var text = (string)reader.Value;
                return text.StartsWith("P") || text.StartsWith("-P") ? XmlConvert.ToTimeSpan(text) : TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }
        }
    }

    public static class JsonSerializer
    {
        public static string SerializeToString(object value)
        {
            return JsonConvert.SerializeObject(value, JsConfig.Settings());
        }

        public static object DeserializeFromString(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type, JsConfig.Settings(true));
        }
    }

    /// <summary>
    /// JSV: JSON without the quotes, e.g. {Name:A,Ids:[1,2]}; a value is quoted ("a,b") only when it holds
    /// one of ,:{}[]" or a line break, with " doubled inside.
    /// </summary>
    public static class TypeSerializer
    {
        private const string EscapeChars = ",:{}[]\"\r\n";

        public static string SerializeToString<T>(T value)
        {
            return value == null ? null : Write(ToToken(value), null);
        }

        public static T DeserializeFromString<T>(string jsv)
        {
            if (jsv == null)
            {
                return default(T);
            }
            int pos = 0;
            return Read(jsv, ref pos, true).ToObject<T>(Newtonsoft.Json.JsonSerializer.Create(JsConfig.Settings(true)));
        }

        /// <summary>
        /// Writes the value to the console as indented JSV.
        /// </summary>
        public static void PrintDump<T>(T value)
        {
            Console.WriteLine(value == null ? "null" : Write(ToToken(value), ""));
        }

        private static JToken ToToken(object value)
        {
            return JToken.FromObject(value, Newtonsoft.Json.JsonSerializer.Create(JsConfig.Settings()));
        }

        private static string Write(JToken token, string indent)
        {
            var inner = indent == null ? null : indent + "\t";
            var newLine = indent == null ? "" : Environment.NewLine;
            switch (token.Type)
            {
                case JTokenType.Object:
                    var fields = ((JObject)token).Properties().Where(p => p.Value.Type != JTokenType.Null)
                        .Select(p => newLine + inner + Escape(p.Name) + ":" + (indent == null ? "" : " ") + Write(p.Value, inner));
                    return "{" + string.Join(",", fields) + newLine + indent + "}";
                case JTokenType.Array:
                    var items = token.Children().Select(t => newLine + inner + Write(t, inner));
                    return "[" + string.Join(",", items) + newLine + indent + "]";
                case JTokenType.Null:
                    return "";
                case JTokenType.Date:
                    return Escape(((DateTime)token).ToString("o", CultureInfo.InvariantCulture));
                default:
                    return Escape(Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture));
            }
        }

        private static string Escape(string text)
        {
            if (text == "" || text.IndexOfAny(EscapeChars.ToCharArray()) >= 0)
            {
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }

        /// <summary>
        /// Reads one value at pos: an object, a list or a text (all texts become strings, converted later to
        /// the target's types). A bare text at the top runs to the end.
        /// </summary>
        private static JToken Read(string jsv, ref int pos, bool top)
        {
            if (pos < jsv.Length && jsv[pos] == '{')
            {
                var obj = new JObject();
                pos++;
                while (pos < jsv.Length && jsv[pos] != '}')
                {
                    var key = (string)ReadText(jsv, ref pos, ":");
                    pos++;
                    obj[key] = Read(jsv, ref pos, false);
                    if (pos < jsv.Length && jsv[pos] == ',') pos++;
                }
                pos++;
                return obj;
            }
            if (pos < jsv.Length && jsv[pos] == '[')
            {
                var array = new JArray();
                pos++;
                while (pos < jsv.Length && jsv[pos] != ']')
                {
                    array.Add(Read(jsv, ref pos, false));
                    if (pos < jsv.Length && jsv[pos] == ',') pos++;
                }
                pos++;
                return array;
            }
            return ReadText(jsv, ref pos, top ? "" : ",}]");
        }

        private static JValue ReadText(string jsv, ref int pos, string stops)
        {
            var text = new StringBuilder();
            if (pos < jsv.Length && jsv[pos] == '"')
            {
                pos++;
                while (pos < jsv.Length && (jsv[pos] != '"' || (pos + 1 < jsv.Length && jsv[pos + 1] == '"')))
                {
                    if (jsv[pos] == '"') pos++;
                    text.Append(jsv[pos++]);
                }
                pos++;
                return new JValue(text.ToString());
            }
            while (pos < jsv.Length && stops.IndexOf(jsv[pos]) < 0)
            {
                text.Append(jsv[pos++]);
            }
            return text.Length == 0 && stops != ":" ? JValue.CreateNull() : new JValue(text.ToString());
        }
    }

    public static class StringExtensions
    {
        public static string ToJson<T>(this T value)
        {
            return JsonSerializer.SerializeToString(value);
        }

        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json, JsConfig.Settings(true));
        }

        public static string ToJsv<T>(this T value)
        {
            return TypeSerializer.SerializeToString(value);
        }

        public static T FromJsv<T>(this string jsv)
        {
            return TypeSerializer.DeserializeFromString<T>(jsv);
        }

        public static string SerializeToString<T>(this T value)
        {
            return TypeSerializer.SerializeToString(value);
        }

        public static void PrintDump<T>(this T value)
        {
            TypeSerializer.PrintDump(value);
        }

        public static string Fmt(this string text, params object[] args)
        {
            return string.Format(text, args);
        }
    }
}
