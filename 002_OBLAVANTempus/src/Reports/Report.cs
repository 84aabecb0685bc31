using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace OBLAVAN.Tempus.Reports;

/// <summary>
/// Base of every report: a snapshot of plain rows, saved as JSON and loaded back by Load.
/// </summary>
public abstract class Report
{
    private static readonly JsonSerializerSettings _loadSettings = new()
    {
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        ContractResolver = new NonPublicSetterResolver(),
        FloatParseHandling = FloatParseHandling.Decimal,
        Converters = { new WholeDecimalConverter() },
    };

    public abstract string Name { get; }
    public abstract string? FileName { get; set; }
    public abstract ReportType Type { get; }

    /// <summary>
    /// Internal reports are for the officials; the others may be published.
    /// </summary>
    public virtual bool IsInternalUse => false;

    /// <summary>
    /// Reads a saved report. Non-public parameterless constructors and non-public setters are
    /// used; records are built through their constructor. Read-only members such as Name and
    /// Type are skipped. A whole decimal, written "34.0", loads as 34 so it prints as before.
    /// </summary>
    public static T Load<T>(File file) where T : Report
        => JsonConvert.DeserializeObject<T>(file.ReadAllText(), _loadSettings)
            ?? throw new FormatException($"'{file.PathedName}' holds no {typeof(T).Name}");

    /// <summary>
    /// Makes a property with a private or protected setter writable.
    /// </summary>
    private class NonPublicSetterResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            if (!property.Writable && member is PropertyInfo info && info.GetSetMethod(true) != null)
                property.Writable = true;

            return property;
        }
    }

    /// <summary>
    /// Reads decimals, dropping the ".0" the writer adds to whole numbers.
    /// </summary>
    private class WholeDecimalConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
            => objectType == typeof(decimal) || objectType == typeof(decimal?);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null && objectType == typeof(decimal?))
                return null;

            var value = Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture);

            return value == decimal.Truncate(value) ? decimal.Truncate(value) : value;
        }

        public override void WriteJson(JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer)
            => throw new NotSupportedException();
    }
}
