/*
 * Holds a venue name and postal address fields, mapping each to a same-named JSON key so a venue
 * can be saved and loaded.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class Venue : ISerializable
    {
        public string Name { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }

        /// <summary>
        /// Only the name is set here; the address fields stay null until assigned or read back by
        /// Deserialize.
        /// </summary>
        public Venue(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Overwrites every field from its key, including the name passed to the constructor.
        /// </summary>
        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Name = json.Read<string>("Name");
            Address1 = json.Read<string>("Address1");
            Address2 = json.Read<string>("Address2");
            City = json.Read<string>("City");
            State = json.Read<string>("State");
            Zip = json.Read<string>("Zip");
        }

        /// <summary>
        /// Writes all six fields whether or not they were set, using the keys Deserialize expects.
        /// </summary>
        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Name", Name);
            json.Write("Address1", Address1);
            json.Write("Address2", Address2);
            json.Write("City", City);
            json.Write("State", State);
            json.Write("Zip", Zip);
        }
    }
}
