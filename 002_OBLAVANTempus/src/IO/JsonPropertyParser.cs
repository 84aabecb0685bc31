/*
 * Reads one named property of a JObject into a T through a fluent chain: ParseProperty builds the
 * parser, From adds converters tried in the order added, OrDefault sets the value for an absent
 * property, and reading Value does all the work. For a present token, Matches picks the first
 * converter whose source type fits the token kind; the token is turned into that source type and
 * passed to the converter, else it is converted straight to T. Example: with From<double>(s =>
 * TimeSpan.FromSeconds(s)), the token 42 is an Integer, matches double and gives 42 seconds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;

namespace OBLAVAN.Tempus.IO
{
    /// <summary>
    /// Nothing is read or converted until Value is read, so From and OrDefault can be chained in
    /// any order before it.
    /// </summary>
    public static class JsonPropertyParserExtensions
    {
        /// <summary>
        /// Starts reading the named property as a T; see <see cref="JsonPropertyParser{T}"/>.
        /// </summary>
        public static JsonPropertyParser<T> ParseProperty<T>(this JObject source, string name, bool required = true)
            => new JsonPropertyParser<T>(source, name, required);
    }

    /// <summary>
    /// Reads one property. A missing (or null) property gives the OrDefault value, else throws when
    /// required, else default(T). A present one goes through the first From converter whose source
    /// kind matches the token, else converts straight to T.
    /// </summary>
    public class JsonPropertyParser<T>
    {
        /// <summary>
        /// One serializer is shared by all parsers of the same T; it can call a non-public
        /// parameterless constructor, so such types can still be built.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializer _serializer = Newtonsoft.Json.JsonSerializer.Create(
            new JsonSerializerSettings { ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor });

        private readonly JToken? _token;
        private readonly string _name;
        private readonly bool _required;
        /// <summary>
        /// Checked in insertion order and the first match wins, so a broader converter added
        /// earlier hides later ones.
        /// </summary>
        private readonly List<(Func<JToken, bool> Matches, Func<JToken, T> Convert)> _converters = new();
        private bool _hasDefault;
        private T _default = default!;

        public JsonPropertyParser(JObject source, string name, bool required)
        {
            // The JObject indexer gives null for an absent property.
            _token = source[name];
            _name = name;
            _required = required;
        }

        public JsonPropertyParser<T> From<TSource>(Func<TSource, T> converter)
        {
            // The token is first converted to TSource with the same serializer, then handed to the
            // caller's converter.
            _converters.Add((x => Matches(typeof(TSource), x), x => converter(x.ToObject<TSource>(_serializer)!)));
            return this;
        }

        public JsonPropertyParser<T> OrDefault(T value)
        {
            _hasDefault = true;
            _default = value;
            return this;
        }

        public T Value
        {
            get
            {
                if (_token == null || _token.Type == JTokenType.Null)
                {
                    // The default wins over required, so a required property that has OrDefault
                    // never throws.
                    if (_hasDefault)
                        return _default;
                    if (_required)
                        throw new Exception($"Property '{_name}' is required");
                    return default!;
                }

                foreach (var converter in _converters)
                {
                    if (converter.Matches(_token))
                        return converter.Convert(_token);
                }

                // Conversion errors are rethrown with the property name and value; other
                // exceptions pass through unchanged.
                try
                {
                    return _token.ToObject<T>(_serializer)!;
                }
                catch (Exception e) when (e is JsonException || e is ArgumentException || e is FormatException)
                {
                    throw new Exception($"Property '{_name}' value '{_token}' is not a valid {typeof(T).Name}", e);
                }
            }
        }

        /// <summary>
        /// Whether a converter from the source type takes this kind of token; an integer token also
        /// goes to a floating point source.
        /// </summary>
        private static bool Matches(Type source, JToken token)
        {
            // A nullable source such as int? is matched as its underlying type.
            source = Nullable.GetUnderlyingType(source) ?? source;
            if (typeof(JToken).IsAssignableFrom(source))
                return source.IsInstanceOfType(token);

            var isFloat = source == typeof(float) || source == typeof(double) || source == typeof(decimal);
            switch (token.Type)
            {
                case JTokenType.Integer:
                    // Integer tokens go to numeric primitives, floating types and enums; bool and
                    // char are primitive but are left out.
                    return isFloat || (source.IsPrimitive && source != typeof(bool) && source != typeof(char)) || source.IsEnum;
                case JTokenType.Float:
                    return isFloat;
                case JTokenType.Boolean:
                    return source == typeof(bool);
                case JTokenType.String:
                case JTokenType.Guid:
                case JTokenType.TimeSpan:
                case JTokenType.Date:
                    return source == typeof(string) || source == typeof(char) || source == typeof(Guid)
                        || source == typeof(TimeSpan) || source == typeof(DateTime) || source.IsEnum;
                case JTokenType.Array:
                    // String implements IEnumerable, so it is ruled out by name; any other
                    // collection type takes an array.
                    return source != typeof(string) && typeof(IEnumerable).IsAssignableFrom(source);
                case JTokenType.Object:
                    return !source.IsPrimitive && source != typeof(string) && !source.IsEnum
                        && !typeof(IEnumerable).IsAssignableFrom(source);
                default:
                    return false;
            }
        }
    }
}
