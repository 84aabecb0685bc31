/*
 * Holds a lettered group of skaters within a division. Its properties have private setters and no
 * constructor assigns them, so only Deserialize fills them. They are written and read under their
 * property names.
 */
using System.Collections.Generic;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class Group : ISerializable
    {
        public Division Division { get; private set; }
        public List<Skater> Skaters { get; private set; }
        public char Character { get; private set; }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(Division), Division);
            json.Write(nameof(Skaters), Skaters);
            json.Write(nameof(Character), Character);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Division = json.Read<Division>(nameof(Division));
            Skaters = json.Read<List<Skater>>(nameof(Skaters));
            Character = json.Read<char>(nameof(Character));
        }
    }
}
