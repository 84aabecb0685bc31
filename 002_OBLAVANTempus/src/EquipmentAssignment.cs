/*
 * Links a skater to one item of a given equipment type, identified by an ID and tracked by a
 * status that defaults to Assigned. The four values are written to and read back from JSON under
 * their property names.
 */
using Newtonsoft.Json.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class EquipmentAssignment : ISerializable
    {
        public Skater Skater { get; private set; }

        public EquipmentType Type { get; private set; }

        public string ID { get; set; }

        public EquipmentStatus Status { get; set; }

        public EquipmentAssignment(Skater skater, EquipmentType type, string id, EquipmentStatus status = EquipmentStatus.Assigned)
        {
            Skater = skater;
            Type = type;
            ID = id;
            Status = status;
        }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            // Keys come from nameof, so renaming a property changes the stored key and earlier
            // files no longer read back into it.
            json.Write(nameof(Skater), Skater);
            json.Write(nameof(Type), Type);
            json.Write(nameof(ID), ID);
            json.Write(nameof(Status), Status);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Skater = json.Read<Skater>(nameof(Skater));
            Type = json.Read<EquipmentType>(nameof(Type));
            ID = json.Read<string>(nameof(ID));
            Status = json.Read<EquipmentStatus>(nameof(Status));
        }
    }
}
