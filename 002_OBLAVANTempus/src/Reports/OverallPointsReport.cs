/*
 * Builds a competition-wide points table, or reads a saved one from a file. For each progression
 * division it lists the distances in meters and, for each skater in the division, the overall
 * rank, number, name and points per distance. Generate with only a competition uses the divisions
 * of the first progression format it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spin.Pillars.FileSystem;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Reports
{
    public class OverallPointsReport : Report
    {
        public static OverallPointsReport Load(File file)
        {
            return Load<OverallPointsReport>(file);
        }

        public static OverallPointsReport Generate(Competition competition)
        {
            // First() throws InvalidOperationException when the competition has no
            // ProgressionFormat.
            return Generate(competition, competition.Formats.OfType<ProgressionFormat>().First().Divisions);
        }

        public static OverallPointsReport Generate(Competition competition, IEnumerable<ProgressionDivision> divisions)
        {
            return new OverallPointsReport(
                competition.Name,
                divisions.Select(CreateDivision).ToList()
            );
        }

        private static Division CreateDivision(ProgressionDivision division)
        {
            var distances = division.Distances.Select(x => x.Meters).ToList();
            // Skaters come from the underlying division's skater list, so their order follows that
            // list and not the overall ranking.
            var skaters = division.Division.Skaters.Select(x => CreateSkater(division, x)).ToList();

            return new Division(
                division.Division.Name,
                distances,
                skaters
            );
        }

        private static Skater CreateSkater(ProgressionDivision division, OBLAVAN.Tempus.Skater skater)
        {
            // GetValueOrDefault turns a missing score into 0. The list therefore has one entry per
            // distance. For example, three distances with no result on the second give [p1, 0,
            // p3].
            var points = division.Distances.Select(x => x.GetPoints(skater).GetValueOrDefault()).ToList();

            return new Skater(
                division.OverallRankingBySkater[skater].Rank,
                skater.Number,
                skater.DisplayName,
                points
            );
        }

        public string CompetitionName { get; set; }
        public List<Division> Divisions { get; set; }

        public OverallPointsReport(string competitionName, IEnumerable<Division> divisions)
        {
            CompetitionName = competitionName;
            Divisions = divisions.ToList();
        }

        /// <summary>
        /// Distances and each skater's Points share the same index order, so Points[i] belongs to
        /// Distances[i].
        /// </summary>
        public record Division(string Name, List<int> Distances, List<Skater> Skaters);
        public record Skater(int? Rank, int? Number, string Name, List<decimal> Points);


        public override string Name => "Overall Points";
        public override string FileName { get; set; }
        public override ReportType Type => ReportType.OverallPoints;
    }
}
