// Stands in for the Windows Runtime's Windows.Data.Json; parsing and writing are handed on to
// Newtonsoft.Json (JToken).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public enum JsonValueType
    {
        Null,
        Boolean,
        Number,
        String,
        Array,
        Object,
    }

    /// <summary>
    /// Only ValueType, GetString, GetObject and GetArray are declared here. The Windows.Data.Json
    /// interface also has Stringify, GetNumber and GetBoolean.
    /// </summary>
    public interface IJsonValue
    {
        JsonValueType ValueType { get; }

        string GetString();

        JsonObject GetObject();

        JsonArray GetArray();
    }

    /// <summary>
    /// A JSON null, boolean, number or string.
    /// </summary>
    public sealed class JsonValue : IJsonValue
    {
        internal JsonValue(JToken token)
        {
            Token = token;
        }

        internal JToken Token { get; }

        public JsonValueType ValueType => Json.TypeOf(Token);

        public static JsonValue CreateStringValue(string input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            return new JsonValue(new JValue(input));
        }

        public string GetString() => Json.GetString(Token);

        public JsonObject GetObject() => throw Json.WrongType(Token, JsonValueType.Object);

        public JsonArray GetArray() => throw Json.WrongType(Token, JsonValueType.Array);
    }

    /// <summary>
    /// Only TryGetValue is offered here. The Windows.Data.Json JsonObject is also a full dictionary
    /// of IJsonValue, with Parse and with named getters and setters such as GetNamedString and
    /// SetNamedValue.
    /// </summary>
    public sealed class JsonObject : IJsonValue
    {
        private readonly JObject _token;

        internal JsonObject(JObject token)
        {
            _token = token;
        }

        internal JToken Token => _token;

        public JsonValueType ValueType => JsonValueType.Object;

        /// <summary>
        /// The key is matched exactly; a JSON null under it is found, as a value of type Null.
        /// </summary>
        public bool TryGetValue(string key, out IJsonValue value)
        {
            if (key != null && _token.TryGetValue(key, out JToken token))
            {
                value = Json.Wrap(token);
                return true;
            }

            value = null;
            return false;
        }

        public string GetString() => throw Json.WrongType(_token, JsonValueType.String);

        public JsonObject GetObject() => this;

        public JsonArray GetArray() => throw Json.WrongType(_token, JsonValueType.Array);
    }

    /// <summary>
    /// Only enumeration, Add, TryParse and Stringify are offered here. The Windows.Data.Json
    /// JsonArray is a full IList of IJsonValue, with Count, an indexer and Parse.
    /// </summary>
    public sealed class JsonArray : IJsonValue, IEnumerable<IJsonValue>
    {
        private readonly JArray _token;

        public JsonArray()
            : this(new JArray())
        {
        }

        internal JsonArray(JArray token)
        {
            _token = token;
        }

        internal JToken Token => _token;

        public JsonValueType ValueType => JsonValueType.Array;

        /// <summary>
        /// False for null, empty or malformed text, and for JSON text that is not an array.
        /// </summary>
        public static bool TryParse(string input, out JsonArray result)
        {
            result = null;
            if (string.IsNullOrEmpty(input))
                return false;

            JToken token;
            try
            {
                token = Json.Parse(input);
            }
            catch (JsonException)
            {
                return false;
            }

            if (!(token is JArray array))
                return false;

            result = new JsonArray(array);
            return true;
        }

        public void Add(IJsonValue value)
        {
            _token.Add(Json.TokenOf(value));
        }

        public string Stringify()
        {
            return _token.ToString(Formatting.None);
        }

        public string GetString() => throw Json.WrongType(_token, JsonValueType.String);

        public JsonObject GetObject() => throw Json.WrongType(_token, JsonValueType.Object);

        public JsonArray GetArray() => this;

        public IEnumerator<IJsonValue> GetEnumerator()
        {
            return _token.Select(Json.Wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// What the three value classes share: reading JSON text, and going between JToken and
    /// IJsonValue.
    /// </summary>
    internal static class Json
    {
        public static JToken Parse(string text)
        {
            // Dates stay strings, as JSON has no date type.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                // Reading on throws if anything but whitespace or comments follows the value.
                while (reader.Read())
                {
                }
                return token;
            }
        }

        public static IJsonValue Wrap(JToken token)
        {
            switch (token)
            {
                case JObject jo:
                    return new JsonObject(jo);
                case JArray ja:
                    return new JsonArray(ja);
                default:
                    return new JsonValue(token);
            }
        }

        public static JToken TokenOf(IJsonValue value)
        {
            switch (value)
            {
                case null:
                    throw new ArgumentNullException(nameof(value));
                case JsonValue jv:
                    return jv.Token;
                case JsonObject jo:
                    return jo.Token;
                case JsonArray ja:
                    return ja.Token;
                default:
                    throw new ArgumentException("Only values made by Windows.Data.Json can be added.", nameof(value));
            }
        }

        public static JsonValueType TypeOf(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return JsonValueType.Boolean;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return JsonValueType.Number;
                case JTokenType.String:
                    return JsonValueType.String;
                case JTokenType.Array:
                    return JsonValueType.Array;
                case JTokenType.Object:
                    return JsonValueType.Object;
                default:
                    return JsonValueType.Null;
            }
        }

        public static string GetString(JToken token)
        {
            if (token.Type != JTokenType.String)
                throw WrongType(token, JsonValueType.String);

            return (string)token;
        }

        public static InvalidOperationException WrongType(JToken token, JsonValueType wanted)
        {
            return new InvalidOperationException($"The JSON value is of type {TypeOf(token)}, not {wanted}.");
        }
    }
}
