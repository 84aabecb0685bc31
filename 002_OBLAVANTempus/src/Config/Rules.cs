/*
 * Builds rule sets from a JSON object whose property names are the rule set names, and stores them
 * through the project's own serializer. Parse resolves a point schedule, five sets of round
 * settings with fallbacks between them, a finals ranking, sanction codes and three classification
 * selector lists. It then hands them all to the constructor. Deserialize reads the same keys
 * SerializeTo writes, and adjusts data saved under older format versions according to the version
 * number.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using OBLAVAN.Tempus.IO;
using Spin.Pillars.FileSystem;
using Spin.Pillars.Extensions;

using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Config
{
    public class Rules : ISerializable
    {
        /// <summary>
        /// Both loaders read the file as one JObject and pass it to Parse, so the async and sync
        /// paths yield the same rule sets.
        /// </summary>
        public static async Task<IEnumerable<Rules>> LoadAsync(File source, Dictionary<string, PointSchedule> pointSchedules) => Parse(await JsonFile.LoadAsync<JObject> (source, "Rules"), pointSchedules);
        public static IEnumerable<Rules> Load(File source, Dictionary<string, PointSchedule> pointSchedules) => Parse(JsonFile.Load<JObject>(source, "Rules"), pointSchedules);

        /// <summary>
        /// Each top-level property becomes one Rules named after that property, and its value must
        /// be a JSON object or the cast throws. The result is a lazy Select, so parsing, and any
        /// error, happens on enumeration, and every enumeration builds new instances.
        /// </summary>
        public static IEnumerable<Rules> Parse(JObject source, Dictionary<string, PointSchedule> pointSchedules) => source.Properties().Select(x => Parse (x.Name, (JObject)x.Value, pointSchedules));

        public static Rules Parse(string name, JObject source, Dictionary<string, PointSchedule> pointSchedules)
        {
            var qualificationTable = source.Value<string>("Qualification Table");

            // Points may name an entry of pointSchedules, be a decimal array, or be a single int
            // or float that becomes a one-element schedule; for example 5 yields a schedule of
            // [5]. A name missing from the dictionary throws KeyNotFoundException from the
            // indexer.
            var pointSchedule = source.ParseProperty<PointSchedule>("Points", true)
                                      .From<string>(x => pointSchedules[x])
                                      .From<decimal[]>(x => new PointSchedule(x))
                                      .From<int>(x => new PointSchedule(new[] { (decimal)x }))
                                      .From<float>(x => new PointSchedule(new[] { (decimal)x }))
                                      .Value;


            var rounds = (JObject)source["Rounds"];

            // The qualifying settings are the base that the other round sets fall back to and are
            // defaulted from.
            var qualRounds = rounds.ParseProperty<RoundSettings>("Qualifying", true).From<JObject>(RoundSettings.Parse).Value;

            // When a section is missing, its fallback is an existing RoundSettings object rather
            // than a new one. This set and Finals fall back to the qualifying settings, while
            // FirstInCompetition and FirstInDistance fall back to this set.
            var firstInDistanceOfSubsequentDistances = rounds.ParseProperty<RoundSettings>("FirstInDistanceOfSubsequentDistances")
                                                      .From<JObject>(RoundSettings.Parse)
                                                      .OrDefault(qualRounds)
                                                      .Value;

            var firstInCompetition = rounds.ParseProperty<RoundSettings>("FirstInCompetition")
                                           .From<JObject>(RoundSettings.Parse)
                                           .OrDefault(firstInDistanceOfSubsequentDistances)
                                           .Value;

            var firstOfDistance = rounds.ParseProperty<RoundSettings>("FirstInDistance")
                                      .From<JObject>(RoundSettings.Parse)
                                      .OrDefault(firstInDistanceOfSubsequentDistances)
                                      .Value;

            var finalRounds = rounds.ParseProperty<RoundSettings>("Finals")
                                    .From<JObject>(RoundSettings.Parse)
                                    .OrDefault(qualRounds)
                                    .Value;

            // A ranking is read only when Finals exists as an object and has a Ranking key.
            // Otherwise null goes to the constructor, which turns it into an empty list.
            var finalsRanking = (rounds["Finals"] as JObject)?.ContainsKey("Ranking") == true
                                    ? ((JObject)rounds["Finals"]).ParseProperty<MetricSelector[]>("Ranking", true).Value
                                    : null;

            var sanctions = SanctionCodes.Parse((JObject)source["Sanctions"]);

            // The qualifying set is passed to SetDefaults on each of the other four sets, and only
            // after every fallback above has been chosen.
            firstInDistanceOfSubsequentDistances.SetDefaults(qualRounds);
            firstInCompetition.SetDefaults(qualRounds);
            firstOfDistance.SetDefaults(qualRounds);
            finalRounds.SetDefaults(qualRounds);


            // classification
            var classification = (JObject)source["Classification"];
            // Unlike the finals ranking, these three arrays go to the constructor as they come,
            // and the constructor calls ToList on each, so none of them may be null.
            var distanceClassification = classification.ParseProperty<MetricSelector[]>("Distance", true).Value;
            var combinedDistanceClassification = classification.ParseProperty<MetricSelector[]>("Combined Distance", true).Value;
            var overallClassification = classification.ParseProperty<MetricSelector[]>("Overall", true).Value;
            

            return new Rules (name, qualificationTable, sanctions, pointSchedule, finalsRanking, qualRounds, firstInDistanceOfSubsequentDistances, firstInCompetition, firstOfDistance, finalRounds, distanceClassification, combinedDistanceClassification, overallClassification);
        }



        public string Name { get; set; }

        public string QualificationTable { get; set; }

        /// <summary>
        /// Settable only inside this class: by the constructor, and by Deserialize only for format
        /// versions above 4.
        /// </summary>
        public SanctionCodes Sanctions { get; private set; }

        public PointSchedule PointSchedule { get; set; }

        public RoundSettings FirstInDistanceOfSubsequentDistances { get; set; }
        public RoundSettings FirstRoundInCompetition { get; set; }
        public RoundSettings FirstRoundInDistance { get; set; }
        public RoundSettings QualifyingRounds { get; set; }
        public RoundSettings Finals { get; set; }
        /// <summary>
        /// These list initializers are replaced by the constructor and by Deserialize.
        /// </summary>
        public List<MetricSelector> FinalsRanking { get; set; } = new List<MetricSelector>();

        public List<MetricSelector> DistanceClassification { get; set; } = new List<MetricSelector>();
        public List<MetricSelector> CombinedDistanceClassification { get; set; } = new List<MetricSelector>();
        public List<MetricSelector> OverallClassification { get; set; } = new List<MetricSelector>();

        public Rules(string name, string qualificationTable, SanctionCodes sanctions, PointSchedule pointSchedule, IEnumerable<MetricSelector> finalsRanking, RoundSettings qualifying, RoundSettings firstInDistanceOfSubsequentDistances, RoundSettings firstInCompetition, RoundSettings firstInDistance, RoundSettings finals, IEnumerable<MetricSelector> distanceClassification, IEnumerable<MetricSelector> combinedDistanceClassification, IEnumerable<MetricSelector> overallClassification)
        {
            Name = name;
            QualificationTable = qualificationTable;
            Sanctions = sanctions;
            PointSchedule = pointSchedule;
            // This is the only sequence argument allowed to be null; a null becomes an empty list.
            FinalsRanking = finalsRanking?.ToList () ?? new List<MetricSelector>();

            FirstInDistanceOfSubsequentDistances = firstInDistanceOfSubsequentDistances;
            FirstRoundInCompetition = firstInCompetition;
            FirstRoundInDistance = firstInDistance;
            QualifyingRounds = qualifying;

            Finals = finals;

            DistanceClassification = distanceClassification.ToList();
            CombinedDistanceClassification = combinedDistanceClassification.ToList();
            OverallClassification = overallClassification.ToList();
        }

        public override string ToString() => this.Name;

        /// <summary>
        /// Makes a deep copy: every nested settings object and selector is cloned, so edits to the
        /// copy do not reach the original. Sanctions, PointSchedule and all five round sets must be
        /// non-null here.
        /// </summary>
        public Rules Clone () => new Rules (Name, QualificationTable, Sanctions.Clone(), PointSchedule.Clone(), FinalsRanking.Select (x => x.Clone()).ToList (), QualifyingRounds.Clone(), FirstInDistanceOfSubsequentDistances.Clone(), FirstRoundInCompetition.Clone(), FirstRoundInDistance.Clone(), Finals.Clone(), DistanceClassification.Select(x => x.Clone()).ToList(), CombinedDistanceClassification.Select(x => x.Clone()).ToList(), OverallClassification.Select(x => x.Clone()).ToList());

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            // Keys come from nameof, so renaming a property changes the stored key. Deserialize
            // reads with the same nameof keys and would then miss values saved under the old name.
            json.Write(nameof(Name), Name);
            json.Write(nameof(QualificationTable), QualificationTable);
            json.Write(nameof(Sanctions), Sanctions);
            json.Write(nameof(PointSchedule), PointSchedule);
            json.Write(nameof(QualifyingRounds), QualifyingRounds);
            json.Write(nameof(FirstInDistanceOfSubsequentDistances), FirstInDistanceOfSubsequentDistances);
            json.Write(nameof(FirstRoundInCompetition), FirstRoundInCompetition);
            json.Write(nameof(FirstRoundInDistance), FirstRoundInDistance);
            json.Write(nameof(Finals), Finals);

            json.Write(nameof (DistanceClassification), DistanceClassification);
            json.Write(nameof (CombinedDistanceClassification), CombinedDistanceClassification);
            json.Write(nameof(OverallClassification), OverallClassification);
            json.Write(nameof(FinalsRanking), FinalsRanking);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Name = json.Read<string>(nameof(Name));
            QualificationTable = json.Read<string>(nameof(QualificationTable));

            // Only data of version 5 and above carries sanctions; for older data the property
            // keeps whatever value it already had.
            if (json.Version > 4)
            {
                Sanctions = new SanctionCodes(json.Read<IEnumerable<SanctionCode>>(nameof(Sanctions)));
            }
            PointSchedule = json.Read<PointSchedule>(nameof(PointSchedule));
            QualifyingRounds = json.Read<RoundSettings>(nameof(QualifyingRounds));
            FirstInDistanceOfSubsequentDistances = json.Read<RoundSettings>(nameof(FirstInDistanceOfSubsequentDistances));
            FirstRoundInCompetition = json.Read<RoundSettings>(nameof (FirstRoundInCompetition));
            FirstRoundInDistance = json.Read<RoundSettings>(nameof(FirstRoundInDistance));
            Finals = json.Read<RoundSettings>(nameof(Finals));

            DistanceClassification = json.Read<List<MetricSelector>> (nameof (DistanceClassification));
            CombinedDistanceClassification = json.Read<List<MetricSelector>> (nameof (CombinedDistanceClassification));
            OverallClassification = json.Read<List<MetricSelector>>(nameof(OverallClassification));

            FinalsRanking = json.Read<List<MetricSelector>>(nameof(FinalsRanking));


            // Data older than version 4 lacks classification settings, so default selectors are
            // appended and the qualifying selectors are switched to the Last aggregate. Version 4
            // gets neither this step nor sanctions: version 3 gets the defaults, version 4 gets
            // nothing, and version 5 reads sanctions only.
            if (json.Version < 4)
            {
                // Default distance order: last round, last group, looked-back place, then best
                // finish time.
                DistanceClassification.AddRange(new[] { new MetricSelector(MetricLevel.Distance, MetricType.Round, MetricAggregate.Last), new MetricSelector(MetricLevel.Distance, MetricType.Group, MetricAggregate.Last), new MetricSelector(MetricLevel.Distance, MetricType.Place, MetricAggregate.LookBack), new MetricSelector(MetricLevel.Distance, MetricType.FinishTime, MetricAggregate.Best) });
                // Default combined-distance order, each selector with Distance set to "Same":
                // summed points, summed distance rank, best distance rank, then best finish time.
                CombinedDistanceClassification.AddRange(new[] { new MetricSelector(MetricLevel.Division, MetricType.Points, MetricAggregate.Sum) { Distance = "Same" }, new MetricSelector(MetricLevel.Division, MetricType.DistanceRank, MetricAggregate.Sum) { Distance = "Same" }, new MetricSelector(MetricLevel.Division, MetricType.DistanceRank, MetricAggregate.Best) { Distance = "Same" }, new MetricSelector(MetricLevel.Division, MetricType.FinishTime, MetricAggregate.Best) { Distance = "Same" } });
                // Default overall order: summed points, summed combined-distance rank, looked-back
                // combined-distance rank, then best finish time with Distance set to "Middle".
                OverallClassification.AddRange(new[] { new MetricSelector(MetricLevel.Division, MetricType.Points, MetricAggregate.Sum), new MetricSelector(MetricLevel.Division, MetricType.CombinedDistanceRank, MetricAggregate.Sum), new MetricSelector(MetricLevel.Division, MetricType.CombinedDistanceRank, MetricAggregate.LookBack), new MetricSelector(MetricLevel.Division, MetricType.FinishTime, MetricAggregate.Best) { Distance = "Middle" } });

                // Each selector in the four qualifying lists is changed in place to the Last
                // aggregate.
                foreach (var qualifier in QualifyingRounds.DirectQualifiers)
                {
                    qualifier.Aggregate = MetricAggregate.Last;
                }
                foreach(var qualifier in QualifyingRounds.ExtraQualifiers)
                {
                    qualifier.Aggregate = MetricAggregate.Last;
                }
                foreach (var qualifier in QualifyingRounds.LanePosition)
                {
                    qualifier.Aggregate = MetricAggregate.Last;
                }
                foreach (var qualifier in QualifyingRounds.Seeding)
                {
                    qualifier.Aggregate = MetricAggregate.Last;
                }
            }
        }
    }
}
