/*
 * Describes one kind of sanction: its name, abbreviation, description and rank, plus flags that
 * say whether a sanctioned result may place, progress, keep its time, rank or earn points. A code
 * is parsed from a JSON property, whose name becomes Name. Flags missing from the source fall back
 * to true, except DegradedPoints, which falls back to false, matching the property initializers.
 * Clone and the serializer pair carry every field.
 */
using Newtonsoft.Json.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class SanctionCode : ISerializable
    {
        public string Name { get; private set; }
        public string Abbreviation { get; private set; }
        public string Description { get; private set; }
        public bool CanPlace { get; private set; } = true;
        public bool CanProgress { get; private set; } = true;
        public bool CanKeepTime { get; private set; } = true;
        public bool CanRank { get; private set; } = true;
        public bool CanAwardPoints { get; set; } = true;
        public bool DegradedPoints { get; set; }
        public int Rank { get; private set; }

        /// <summary>
        /// The property's value must be a JSON object; any other token makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static SanctionCode Parse(JProperty source)
        {
            return Parse(
                source.Name,
                (JObject)source.Value
            );
        }

        public static SanctionCode Parse(string name, JObject source)
        {
            // The constructor takes only the four identifying values; the flags are set afterwards
            // through the object initializer, each with its own default.
            return new SanctionCode(
                name,
                source.ParseProperty<string>("Abbreviation").Value,
                source.ParseProperty<string>("Description", false).Value,
                source.ParseProperty<int>("Rank").Value
            )
            {
                CanPlace = source.ParseProperty<bool>("CanPlace").OrDefault(true).Value,
                CanProgress = source.ParseProperty<bool>("CanProgress").OrDefault(true).Value,
                CanKeepTime = source.ParseProperty<bool>("CanKeepTime").OrDefault(true).Value,
                CanRank = source.ParseProperty<bool>("CanRank").OrDefault(true).Value,
                DegradedPoints = source.ParseProperty<bool>("DegradedPoints").OrDefault(false).Value,
                CanAwardPoints = source.ParseProperty<bool>("CanAwardPoints").OrDefault(true).Value
            };
        }

        public SanctionCode(string name, string abbreviation, string description, int rank)
        {
            Name = name;
            Abbreviation = abbreviation;
            Description = description;
            Rank = rank;
        }

        /// <summary>
        /// Returns an independent copy, so flag changes on the clone do not affect rule sets
        /// sharing the original.
        /// </summary>
        public SanctionCode Clone()
        {
            return new SanctionCode(Name, Abbreviation, Description, Rank)
            {
                CanPlace = CanPlace,
                CanProgress = CanProgress,
                CanKeepTime = CanKeepTime,
                CanRank = CanRank,
                CanAwardPoints = CanAwardPoints,
                DegradedPoints = DegradedPoints
            };
        }

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Name", Name);
            json.Write("Abbreviation", Abbreviation);
            json.Write("Description", Description);
            json.Write("CanPlace", CanPlace);
            json.Write("CanProgress", CanProgress);
            json.Write("CanKeepTime", CanKeepTime);
            json.Write("CanRank", CanRank);
            json.Write("CanAwardPoints", CanAwardPoints);
            json.Write("DegradedPoints", DegradedPoints);
            json.Write("Rank", Rank);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Name = json.Read<string>("Name");
            Abbreviation = json.Read<string>("Abbreviation");
            Description = json.Read<string>("Description");
            CanPlace = json.Read<bool>("CanPlace");
            CanProgress = json.Read<bool>("CanProgress");
            CanKeepTime = json.Read<bool>("CanKeepTime");
            CanRank = json.Read<bool>("CanRank");
            CanAwardPoints = json.Read<bool>("CanAwardPoints");
            DegradedPoints = json.Read<bool>("DegradedPoints");
            Rank = json.Read<int>("Rank");
        }

        /// <summary>
        /// Displays show the short abbreviation rather than the full name.
        /// </summary>
        public override string ToString() => Abbreviation;
    }
}
