/*
 * Top-level progression format of a competition: owns the divisions and flattens them into
 * distances, rounds, groups and races on each access. GenerateRounds and SeedFirstRounds pass down
 * to the divisions. Simulate replays a recorded competition. It snapshots every race's results and
 * assignments and clears them. Then, in race-number order, it seeds each round, checks the new
 * assignments against the recording, feeds back the recorded results and processes them, and
 * verifies a round's results once it is raced. Any mismatch prints actual (A) and expected (E)
 * lines and throws. Serialization writes override values and the divisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus;
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.Formats.Progression.Tables;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Reports;

namespace OBLAVAN.Tempus.Formats.Progression
{
    public class ProgressionFormat :
        Format,
        ISerializable,
        IInheritable<QualificationTable>,
        IInheritable<Rules>
    {
        public InheritedValue<QualificationTable> QualificationTable { get; private set; }
        public InheritedValue<Rules> Rules { get; private set; }
        public List<ProgressionDivision> Divisions { get; private set; } = new List<ProgressionDivision>();
        /// <summary>
        /// These chained views are re-evaluated on every enumeration, so they always reflect the
        /// current divisions, rounds and groups.
        /// </summary>
        public IEnumerable<ProgressionDistance> Distances => Divisions.SelectMany(x => x.Distances);
        public IEnumerable<ProgressionRound> Rounds => Distances.SelectMany(y => y.Rounds);
        public IEnumerable<ProgressionGroup> Groups => Rounds.SelectMany(y => y.Groups);
        public override IEnumerable<ProgressionRace> Races => Groups.SelectMany(z => z.Races);
        public override IEnumerable<Event> Events => Rounds;
        /// <summary>
        /// Returns the competition's own presets list, so changes through it affect the
        /// competition.
        /// </summary>
        public List<QualificationTable> QualificationTables => Competition.Presets.QualificationTables;
        public ProgressionFormat(Competition competition) : base(competition)
        {
            // Built without a parent, unlike Rules, which inherits from the competition.
            QualificationTable = new InheritedValue<QualificationTable>();
            Rules = new InheritedValue<Rules>(Competition);
        }
        public void GenerateRounds()
        {
            // Divisions without skaters get no rounds.
            foreach (var division in Divisions.Where(x => x.Division.Skaters.Any())) { division.GenerateRounds(); }
        }
        public void SeedFirstRounds()
        {
            foreach (var division in Divisions)
            {
                division.SeedFirstRounds();
            }
        }
        public void Simulate()
        {
            // Materialized once so the replay order stays fixed while results are cleared and
            // reprocessed.
            var races = Races.OrderBy(x => x.Number).ToList();
            // ToList copies each collection before the Clear below; ToDictionary throws if two
            // races share a number.
            var recordedResults = Races.ToDictionary(x => x.Number, x => x.Results.ToList());
            var assignments = Races.ToDictionary(x => x.Number, x => x.SkaterAssignments.ToList());
            // reset all assignments
            foreach (var race in races)
            {
                race.Results.Clear();
                race.SkaterAssignments.Clear();
            }

            foreach (var race in races)
            {
                var round = race.Group.Round;
                // A round is seeded when its first race is reached; later races of the same round
                // find it already seeded.
                if (!round.IsSeeded) { round.Seed(); }
                if (round.Races.Any(x => !x.IsSeeded))
                {
                    throw new Exception($"Seeding failed ('{round}' did not seed correcty");
                }

                // Looks for a recorded race in the same round whose sorted skater numbers equal
                // those now seeded here, so that skaters placed under a different race number
                // still match their recording; with no match, the default key fails the number > 0
                // test below.
                var number = assignments.FirstOrDefault(x => x.Value.Any(a => a.Race.Round == round) && x.Value.Select(a => a.Skater.Number).OrderBy(a => a).SequenceEqual(race.SkaterAssignments.Select(o => o.Skater.Number).OrderBy(o => o))).Key;

                var verify = number > 0 ? assignments[number] : assignments[race.Number];
                // Races recorded with no assignments are not checked.
                if (verify.Count > 0)
                {
                    VerifyAssignments(race, verify);
                }
                // Results come from the matched race's recording, so they follow the skaters
                // rather than the race number.
                race.FakeResults(recordedResults[number > 0 ? number : race.Number]);
                race.ProcessResults(AutomationPreferences.Full);

                // Results are verified only once the whole round has been raced, against every
                // recorded result of that round.
                if (round.IsRaced)
                {
                    foreach (var roundRace in round.Races)
                    {
                        // Races with no recorded results are skipped.
                        if (recordedResults[roundRace.Number].Count > 0)
                        {
                            VerifyResults(roundRace, roundRace.Results, recordedResults.Values.SelectMany(x => x).Where(x => x.Race.Event == round));
                        }
                    }
                }
            }
        }
        private void OutputAssignments(string prefix, ProgressionRace race, IEnumerable<SkaterAssignment> results)
        {
            Console.Write($"{prefix} {race.Number,6}");
            // Lists the skater numbers in start position order.
            foreach (var r in results.OrderBy(x => x.Position))
            {
                Console.Write($"{r.Skater.Number,5}");
            }
            Console.WriteLine();
        }
        private void OutputResults(string prefix, ProgressionRace race, IEnumerable<RaceResult> results)
        {
            var comparable = results.ToDictionary(x => x.Skater);
            Console.Write($"{prefix} {race.Number,6}");
            foreach (var r in results.OrderBy(x => x.FinishPlace).ThenBy(x => x.Skater.Number))
            {
                // Skater number is 5 wide, finish place 3 wide, and the status is left-aligned in
                // 4 columns.
                Console.Write($"{r.Skater.Number,5}{r.FinishPlace,3} {r.StatusText,-4}");
            }
            Console.WriteLine();
        }
        private void VerifyResults(ProgressionRace race, IEnumerable<RaceResult> results, IEnumerable<RaceResult> against)
        {
            // Keyed by skater across the whole round; a skater recorded twice in the round makes
            // ToDictionary throw.
            var dict = against.ToDictionary(x => x.Skater);
            foreach (var r in results)
            {
                // A skater missing from the recording throws KeyNotFoundException before any
                // output is printed.
                if (!r.DeepEquals(dict[r.Skater]))
                {
                    DebugResults(race, results, against, $"Results for Skater #{r.Skater.Number} in Race #{r.Race.Number} did not match");
                }
            }

        }
        private void DebugResults(ProgressionRace race, IEnumerable<RaceResult> results, IEnumerable<RaceResult> against, string error)
        {
            OutputResults("A", race, results);
            OutputResults("E", race, against);
            throw new Exception(error);
        }

        private void VerifyAssignments(ProgressionRace race, IEnumerable<SkaterAssignment> assignments)
        {
            // The skater set is checked only when the group has a previous group, because then it
            // must equal the skaters that the previous group progressed.
            if (race.Group.Previous != null)
            {
                // Both sides are compared as sorted skater numbers; a skater without a number
                // throws on Value.
                if (!race.SkaterAssignments.OrderBy(x => x.Skater.Number).Select(x => x.Skater.Number.Value).SequenceEqual(assignments.OrderBy(x => x.Skater.Number).Select(x => x.Skater.Number.Value)))
                {
                    DebugAssignments(race, assignments, race.Group.Previous.Name + " did not progress the correct skaters to " + race.Group.Name);
                }
            }

            var actual = race.SkaterAssignments.ToList();
            var expected = assignments.ToList();

            var dictionary = actual.ToDictionary(x => x.Skater);

            // match up the positions based on skater
            foreach (var assignment in expected)
            {
                // Compares positions skater by skater; an expected skater absent from this race
                // throws on the dictionary lookup.
                if (assignment.Position != dictionary[assignment.Skater].Position)
                {
                    DebugAssignments(race, assignments, $"Assignment for Skater #{assignment.Skater.Number} in Race #{race.Number} did not match");
                }
            }

        }
        private void DebugAssignments(ProgressionRace race, IEnumerable<SkaterAssignment> assignments, string error)
        {
            OutputAssignments("A", race, race.SkaterAssignments);
            OutputAssignments("E", race, assignments);

            // Prints the seed analysis of the whole round before throwing, to show how the
            // positions were chosen.
            Console.WriteLine((SeedAnalysisReport.Generate(race.Group.Round) as OBLAVAN.Tempus.Reports.FixedWidth.IFixedWidthReport).Render(false));

            throw new Exception(error);
        }
        public override string ToString() => "Progression";

        #region IInheritable
        InheritedValue<Rules> IInheritable<Rules>.Value { get => Rules; }
        InheritedValue<QualificationTable> IInheritable<QualificationTable>.Value { get => QualificationTable; }
        #endregion
        #region ISerializable
        /// <summary>
        /// Writes the competition, the override values and the divisions; the views derived from
        /// the divisions are not stored.
        /// </summary>
        public override void SerializeTo(JsonSerializer json)
        {
            json.Write("Competition", Competition);
            json.Write("QualificationTable", QualificationTable.OverrideValue);
            json.Write("Rules", Rules.OverrideValue);
            json.Write("Divisions", Divisions);
        }
        public override void Deserialize(JsonDeserializer json)
        {
            Competition = json.Read<Competition>("Competition");
            // As in the constructor, the qualification table gets no parent, while Rules is tied
            // back to the competition.
            QualificationTable = new InheritedValue<QualificationTable>(json.Read<QualificationTable>("QualificationTable"));
            Rules = new InheritedValue<Rules>(Competition, json.Read<Rules>("Rules"));
            Divisions = json.Read<List<ProgressionDivision>>("Divisions");
        }
        #endregion
    }
}
