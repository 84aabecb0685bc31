/*
 * Holds one division of a progression event: its distances, its rules and qualification table
 * inherited from the event, and its rankings. RankSkaters rebuilds the per-distance combined
 * rankings, keyed by meters, and the computed overall ranking. It then replaces each skater's
 * points with a sum over the raced distances. Unless the ranking is overridden, it copies the
 * computed ranking into OverallRanking. The IRanked members switch between the computed and a
 * manually edited ranking and keep OverallRankingBySkater matched to OverallRanking.
 * Deserialization restores only the stored overall ranking, so the combined and computed rankings
 * stay empty until RankSkaters runs again.
 */
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.Formats.Progression.Tables;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Reports;

namespace OBLAVAN.Tempus.Formats.Progression
{
    public class ProgressionDivision :
        ISerializable,
        IInheritable<Rules>,
        IInheritable<QualificationTable>,
        IRanked
    {
        #region Properties
        public ProgressionFormat Event { get; private set; }
        public Division Division { get; private set; }
        /// <summary>
        /// Created with Event as its parent; only OverrideValue is cloned and serialized, so a
        /// value that is not overridden always comes from the event.
        /// </summary>
        public InheritedValue<Rules> Rules { get; private set; }
        public InheritedValue<QualificationTable> QualificationTable { get; private set; }
        public List<ProgressionDistance> Distances { get; private set; } = new List<ProgressionDistance>();
        public IList<string> GroupNames { get; set; }
        /// <summary>
        /// Keyed by distance length in meters, so distances with equal meters share one entry.
        /// </summary>
        public Dictionary<int, List<ComputedSkaterRank>> CombinedDistanceRanking { get; set; } = new Dictionary<int, List<ComputedSkaterRank>>();
        public List<ComputedSkaterRank> OverallRanking { get; private set; } = new List<ComputedSkaterRank>();
        public List<ComputedSkaterRank> ComputedOverallRanking { get; private set; } = new List<ComputedSkaterRank>();
        public bool IsOverallRankingOverridden { get; set; }
        /// <summary>
        /// Rebuilt from OverallRanking by Reset, PostProcessChanges, switching the override on, and
        /// Deserialize; ToDictionary throws if a skater appears twice.
        /// </summary>
        public Dictionary<Skater, ComputedSkaterRank> OverallRankingBySkater { get; set; } = new Dictionary<Skater, ComputedSkaterRank>();
        #endregion
        #region Constructors
        public ProgressionDivision(ProgressionFormat @event, Division division)
        {
            Event = @event;
            Division = division;
            Rules = new InheritedValue<Rules>(Event);
            QualificationTable = new InheritedValue<QualificationTable>(Event);
        }
        #endregion
        #region Subroutines
        public void GenerateRounds()
        {
            // Every distance gets null as its argument, including distances that already have
            // rounds.
            foreach (var distance in Distances) { distance.GenerateRounds(null); }
        }
        public void SeedFirstRounds()
        {
            // Distances without rounds are skipped, so nothing is seeded until GenerateRounds has
            // produced rounds.
            foreach(var distance in Distances.Where(x => x.Rounds.Any()))
            {
                distance.SeedFirstRound();
            }
        }
        public ProgressionDivision CloneConfiguration(ProgressionFormat evt)
        {
            // Copies configuration only: distances are cloned, and the override values are set on
            // the InheritedValue objects that the constructor created with the new event as
            // parent; rankings and GroupNames are not carried over.
            return new ProgressionDivision(evt, Division)
            {
                Distances = Distances.Select(x => x.CloneConfiguration()).ToList(),
                Rules = { OverrideValue = Rules.OverrideValue },
                QualificationTable = { OverrideValue = QualificationTable.OverrideValue }
            };
        }
        public bool IsSame(ProgressionDivision division)
        {
            return Division.IsSame(division.Division);
        }
        /// <summary>
        /// The distance argument is a length in meters; null recalculates every distance.
        /// </summary>
        public void RankSkaters(int? distance = null)
        {
            // Clear overall ranking
            ComputedOverallRanking.Clear();

            // With no results anywhere, the method returns before Reset, so OverallRanking keeps
            // its previous entries while ComputedOverallRanking is empty.
            if (!Distances.Any(x => x.AllResults.Any()))
            {
                CombinedDistanceRanking.Clear();
                return;
            }

            // Rank distances
            if (distance != null)
            {
                // Removing the entry first means that a distance with no results left ends up with
                // no entry rather than a stale one.
                CombinedDistanceRanking.Remove(distance.Value);

                // Only Recalculate the specified distance
                var distances = Distances.Where(x => x.Meters == distance.Value).ToList();
                if (distances.Any(x => x.AllResults.Any()))
                {
                    // Any distance of this length that has results qualifies, but the context is
                    // built from the first one in list order.
                    CombinedDistanceRanking[distance.Value] = ComputedSkaterRank.Compute(Division.Skaters, Rules.Value.CombinedDistanceClassification, new SelectorContext(distances.First())).ToList();
                }
            }
            else
            {
                // Recalculate all
                CombinedDistanceRanking.Clear();
                // Distinct is needed because Add would throw on a second distance with the same
                // meters, for example two 500 m distances.
                foreach (var meters in Distances.Where(x => x.AllResults.Any()).Select(x => x.Meters).Distinct())
                {
                    CombinedDistanceRanking.Add(meters, ComputedSkaterRank.Compute(Division.Skaters, Rules.Value.CombinedDistanceClassification, new SelectorContext(Distances.Where(x => x.Meters == meters).First())).ToList());
                }
            }

            // Rank overall

            // compute the rankings
            ComputedOverallRanking.AddRange(ComputedSkaterRank.Compute(Division.Skaters, Rules.Value.OverallClassification, new SelectorContext(this)));

            // sum the points of the raced distances
            foreach (var ranking in ComputedOverallRanking)
            {
                // Overwrites any points set by Compute; unraced distances are ignored and null
                // points count as 0, so 12, null and 5 over raced distances give 17.
                ranking.Points = Distances.Where(x => x.IsRaced).Sum(x => x.GetPoints(ranking.Skater) ?? 0);
            }

            // Only reset to the "computed" rankings (e.g. IsOverallRankingOverridden == false)
            if(!IsOverallRankingOverridden) { ((IRanked)this).Reset(); }
        }
        public override string ToString() => Division.ToString();
        #endregion
        #region IInheritable
        InheritedValue<Rules> IInheritable<Rules>.Value { get => Rules; }
        InheritedValue<QualificationTable> IInheritable<QualificationTable>.Value { get => QualificationTable; }
        #endregion
        #region IRanked

        List<ComputedSkaterRank> IRanked.Ranking { get => OverallRanking; }
        List<ComputedSkaterRank> IRanked.ComputedRanking { get => ComputedOverallRanking; }
        /// <summary>
        /// Switching on fills OverallRanking with clones, so manual edits leave the computed
        /// entries untouched; switching off only clears the flag, and setting the current value
        /// does nothing.
        /// </summary>
        bool IRanked.IsOverridden { get => IsOverallRankingOverridden; set { if (value == IsOverallRankingOverridden) return; if (value) { OverallRanking.Clear(); OverallRanking.AddRange(ComputedOverallRanking.Select(x => x.Clone())); OverallRankingBySkater = OverallRanking.ToDictionary(x => x.Skater); } IsOverallRankingOverridden = value; } }
        /// <summary>
        /// The report uses the inherited overall classification rules.
        /// </summary>
        Report IRanked.GenerateClassificationReport() => OverallClassificationAnalysisReport.Generate(this, Rules.Value.OverallClassification);
        void IRanked.PostProcessChanges() { OverallRankingBySkater = OverallRanking.ToDictionary(x => x.Skater); }
        /// <summary>
        /// Recalculation runs over all distances and then rebuilds the skater lookup.
        /// </summary>
        void IRanked.Recalculate() { RankSkaters(null); ((IRanked)this).PostProcessChanges(); }
        /// <summary>
        /// Unlike switching the override on, this shares the computed entry objects rather than
        /// cloning them.
        /// </summary>
        void IRanked.Reset()
        {
            OverallRanking.Clear();
            OverallRanking.AddRange(ComputedOverallRanking);
            OverallRankingBySkater = OverallRanking.ToDictionary(x => x.Skater);
        }
        #endregion
        #region ISerializable
        /// <summary>
        /// Stores override values only, so inherited settings are not written.
        /// </summary>
        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Event", Event);
            json.Write("Division", Division);
            json.Write("Rules", Rules.OverrideValue);
            json.Write("QualificationTable", QualificationTable.OverrideValue);
            json.Write("Distances", Distances);
            json.Write("OverallRanking", OverallRanking);
            json.Write(nameof(IsOverallRankingOverridden), IsOverallRankingOverridden);
        }
        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Event = json.Read<ProgressionFormat>("Event");
            Division = json.Read<Division>("Division");
            // Restores the event as parent, so values that are not overridden resolve through the
            // deserialized event.
            Rules = new InheritedValue<Rules>(Event, json.Read<Rules>("Rules"));
            QualificationTable = new InheritedValue<QualificationTable>(Event, json.Read<QualificationTable>("QualificationTable"));
            Distances = json.Read<List<ProgressionDistance>>("Distances");
            CombinedDistanceRanking = new Dictionary<int, List<ComputedSkaterRank>>();
            ComputedOverallRanking = new List<ComputedSkaterRank>();
            // A missing stored ranking becomes an empty list, so the ToDictionary below does not
            // receive null.
            OverallRanking = json.Read<List<ComputedSkaterRank>>("OverallRanking") ?? new List<ComputedSkaterRank>();
            IsOverallRankingOverridden = json.Read<bool>(nameof(IsOverallRankingOverridden));
            OverallRankingBySkater = OverallRanking.ToDictionary(x => x.Skater);
        }
        #endregion
    }
}
