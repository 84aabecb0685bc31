/*
 * Links a skater to an organization with an optional membership ID, and writes and reads those
 * three values under their property names for serialization.
 */
using System;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{

    public class SkaterAffiliation : ISerializable
    {

        public Skater Skater { get; private set; }

        public Organization Organization { get; private set; }

        public string ID { get; set; }

        /// <summary>
        /// Skater and organization must be non-null while the ID may be null; Deserialize sets the
        /// same properties without these checks.
        /// </summary>
        public SkaterAffiliation(Skater skater, Organization organization, string? id = null)
        {
            if (skater == null) throw new ArgumentNullException(nameof(skater));
            if (organization == null) throw new ArgumentNullException(nameof(organization));
            Skater = skater;
            Organization = organization;
            ID = id;
        }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(Skater), Skater);
            json.Write(nameof(Organization), Organization);
            json.Write(nameof(ID), ID);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Skater = json.Read<Skater>(nameof(Skater));
            Organization = json.Read<Organization>(nameof(Organization));
            ID = json.Read<string>(nameof(ID));
        }

    }
}
