/*
 * A named table of points per finishing place, optionally limited to certain group letters.
 * Loading reads the JSON object under "Points", where each property is one schedule. A property is
 * either a bare array of points or an object holding Points and GroupRestriction arrays. The
 * indexers look up points by a place that starts at 1, and places past the end of the table score
 * its last entry.
 */
using Newtonsoft.Json.Linq;
using Spin.Pillars;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OBLAVAN.Tempus.IO;
using File = Spin.Pillars.FileSystem.File;

namespace OBLAVAN.Tempus
{
    public class PointSchedule : ISerializable
    {
        public static async Task<IEnumerable<PointSchedule>> LoadAsync(File source)
        {
            var table = await JsonFile.LoadAsync<JObject>(source, "Points");
            return Parse(table);
        }

        public static IEnumerable<PointSchedule> Load(File source)
        {
            var table = JsonFile.Load<JObject>(source, "Points");
            return Parse(table);
        }

        /// <summary>
        /// Runs lazily, so the JSON is read only when the result is enumerated, and each
        /// enumeration builds new schedules. Example:
        /// {"Overall":[5,3,2],"Final":{"Points":[10,8],"GroupRestriction":["A"]}} gives "Overall"
        /// for every group and "Final" for group A only. In the object form both keys are required,
        /// and a missing one throws.
        /// </summary>
        public static IEnumerable<PointSchedule> Parse(JObject source)
        {
            foreach (var pair in source.Properties())
            {
                if (pair.Value.Type == JTokenType.Array)
                {
                    yield return new PointSchedule(pair.Value.Values<decimal>().ToArray(), pair.Name);
                }
                else
                {
                    var settingsObject = (JObject)pair.Value;

                    yield return new PointSchedule(
                        settingsObject.Property("Points").Value.Values<decimal>().ToArray(),
                        pair.Name,
                        settingsObject.Property("GroupRestriction").Value.Values<char>().ToArray());
                }
            }
        }

        public string Name { get; private set; }

        public decimal[] Points { get; set; }

        public char[] GroupRestriction { get; private set; }

        public PointSchedule(decimal[] points, string name = null, char[] groupRestriction = null)
        {
            Name = name;
            Points = points;
            GroupRestriction = groupRestriction;
        }

        /// <summary>
        /// Example with Points [5,3,2] restricted to 'A': place 2 in group A gives 3, place 7 in
        /// group A gives 2, and any place in group B gives 0. A place below 1 throws, as does an
        /// empty Points array.
        /// </summary>
        public decimal this[int place, char group]
        {
            get
            {
                if ((GroupRestriction != null) && (!GroupRestriction.Contains(group)))
                    return 0;

                return (place <= Points.Length) ? Points[place - 1] : Points.Last();
            }
        }

        /// <summary>
        /// Same lookup by place, ignoring GroupRestriction.
        /// </summary>
        public decimal this[int place]
        {
            get => (place <= Points.Length) ? Points[place - 1] : Points.Last();
        }

        public PointSchedule Clone()
        {
            // Copies the points array, so editing the clone's points leaves this schedule alone.
            return new PointSchedule(Points.ToArray(), Name, GroupRestriction?.ToArray());
        }

        public override string ToString()
        {
            return $"{Name}: {Points.Join(", ", ", ")}";
        }

        /// <summary>
        /// A schedule read without GroupRestriction applies to every group.
        /// </summary>
        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(Name), Name);
            json.Write(nameof(Points), Points);
            json.Write(nameof(GroupRestriction), GroupRestriction);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Name = json.Read<string>(nameof(Name));
            Points = json.Read<decimal[]>(nameof(Points));
            GroupRestriction = json.Read<char[]>(nameof(GroupRestriction));
        }
    }
}
