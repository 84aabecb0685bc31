using Newtonsoft.Json.Linq;
using System;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class Organization : ISerializable
    {
        /// <summary>
        /// Holds only an explicitly set short code; the getter falls back to Abbreviation.
        /// </summary>
        private string _abbreviation3;
        /// <summary>
        /// Counter shared by all organizations. It is not persisted; setting an ID, as loading does,
        /// moves it past that ID, so the IDs it hands out do not clash with IDs that were loaded.
        /// </summary>
        private static int _nextID;

        /// <summary>
        /// Type text may contain spaces, which are stripped before the enum is parsed. A missing
        /// Active flag means active, and Abbreviation3 is optional.
        /// </summary>
        public static Organization Parse(JObject source) => new Organization()
        {
            ID = source.ParseProperty<int>(nameof(ID)).Value,
            Name = source.ParseProperty<string>(nameof(Name)).Value,
            Abbreviation = source.ParseProperty<string>(nameof(Abbreviation)).Value,
            Abbreviation3 = source.ParseProperty<string>(nameof(Abbreviation3), false).Value,
            Type = source.ParseProperty<OrganizationType>(nameof(Type))
                         .From<string>(x => EnumEx.Parse<OrganizationType>(x.Replace(" ", ""))).Value,
            IsActive = source.ParseProperty<bool>("Active", false).OrDefault(true).Value
        };

        public int ID { get; set { field = value; _nextID = Math.Max(_nextID, value + 1); } }

        public string Name { get; set; }

        public string Abbreviation { get; set; }

        /// <summary>
        /// Returns the stored three-letter value, or Abbreviation when none is stored.
        /// </summary>
        public string Abbreviation3 { get => _abbreviation3 ?? Abbreviation; set => _abbreviation3 = value; }

        public OrganizationType Type { get; set; }

        public bool IsActive { get; set; } = true;

        private Organization()
        {
        }

        public Organization(string name, OrganizationType type, string abbreviation = null, string abbreviation3 = null)
        {
            ID = _nextID++;
            Name = name;
            Type = type;
            Abbreviation = abbreviation;
            Abbreviation3 = abbreviation3;
        }

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Abbreviation) 
                ? string.IsNullOrWhiteSpace(Abbreviation3) ? Name : $"{Name} ({Abbreviation3})"
                : $"{Name} ({Abbreviation})";
        }


        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(ID), ID);
            json.Write(nameof(Name), Name);
            json.Write(nameof(Abbreviation), Abbreviation);
            // Writes the backing field rather than the property, so Abbreviation is not copied
            // into it. A missing Active flag reads back as active, as in Parse.
            json.Write(nameof(Abbreviation3), _abbreviation3);
            json.Write(nameof(Type), Type);
            json.Write("Active", IsActive);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            ID = json.Read<int>(nameof(ID));
            Name = json.Read<string>(nameof(Name));
            Abbreviation = json.Read<string>(nameof(Abbreviation));
            _abbreviation3 = json.Read<string>(nameof(Abbreviation3));
            Type = json.Read<OrganizationType>(nameof(Type));
            IsActive = json.Read<bool?>("Active") ?? true;
        }
    }
}
