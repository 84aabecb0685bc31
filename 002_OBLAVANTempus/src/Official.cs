/*
 * Holds an official's name, stored under the key Name. The private setter means only Deserialize
 * assigns it.
 */
using Newtonsoft.Json.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class Official : ISerializable
    {
        public string Name { get; private set; }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(Name), Name);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Name = json.Read<string>(nameof(Name));
        }
    }
}
