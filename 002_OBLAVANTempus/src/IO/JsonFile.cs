/*
 * Holds the header of the JSON envelope used for stored content: a Type name, a format Version, a
 * Revision GUID and the Content token. The Load overloads parse a file, string or JObject into it,
 * and the typed overloads also reject a mismatched content type and cast Content to the requested
 * token type. WriteTo emits only the header properties into an object the caller has already
 * opened, leaving Content and the closing brace to the caller.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spin.Pillars.FileSystem;
using System;
using System.Threading.Tasks;

namespace OBLAVAN.Tempus.IO
{
    public class JsonFile
    {
        public static async Task<T> LoadAsync<T>(File file, string contentType)
            where T : JToken
        {
            var j = Load(await file.ReadAllTextAsync());
            if (j.ContentType != contentType)
            {
                throw new Exception($"Loaded file type '{j.ContentType}. Expected '{contentType}'");
            }
            // The cast throws InvalidCastException when Content is not a T, for example an array
            // requested as JObject.
            return (T)j.Content;
        }

        public static async Task<JsonFile> LoadAsync(File file)
        {
            return Load(await file.ReadAllTextAsync());
        }

        public static T Load<T>(File file, string contentType)
            where T : JToken
        {
            var j = Load(file.ReadAllText());
            if (j.ContentType != contentType)
            {
                throw new Exception($"Loaded file type '{j.ContentType}. Expected '{contentType}'");
            }
            return (T)j.Content;
        }


        public static JsonFile Load(File file)
        {
            return Load(file.ReadAllText());
        }

        public static JsonFile Load(string json)
        {
            return Load((JObject)JsonConvert.DeserializeObject(json));
        }
        public static JsonFile Load(JObject source)
        {
            return new JsonFile(source);
        }

        public string ContentType { get; set; }

        public int FormatVersion { get; set; }

        public Guid Revision { get; set; }

        public JToken Content { get; set; }

        public JsonFile(string? type, int? version = null, Guid? revision = null)
        {
            ContentType = type;
            FormatVersion = version ?? 1;
            // A fresh random revision is made unless one is given, and Content stays null.
            Revision = revision ?? Guid.NewGuid();

        }
        public JsonFile(JObject source)
        {
            ContentType = source.ParseProperty<string>("Type", false).Value;
            // Version goes through OrDefault(1), the same 1 the other constructor uses when no
            // version is given.
            FormatVersion = source.ParseProperty<int>("Version", false).OrDefault(1).Value;
            Revision = source.ParseProperty<Guid>("Revision", false).Value;
            Content = source["Content"];
        }
        public void WriteTo(JsonTextWriter json)
        {
            // Type is left out when null, while Version and Revision are always written; the "D"
            // format gives hyphenated hex digits.
            if (ContentType != null)
            {
                json.WritePropertyName("Type");
                json.WriteValue(ContentType);
            }

            json.WritePropertyName("Version");
            json.WriteValue(FormatVersion);

            json.WritePropertyName("Revision");
            json.WriteValue(Revision.ToString("D"));
        }
    }
}
