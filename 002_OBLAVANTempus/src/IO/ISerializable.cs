/*
 * Lets a type write itself to, and read itself from, the project's JSON serializer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OBLAVAN.Tempus.IO
{
    public interface ISerializable
    {
        void SerializeTo(JsonSerializer json);
        void Deserialize(JsonDeserializer json);
    }
}
