/*
 * Builds the time classification report, which ranks each skater by their fastest official time
 * per distance within each progression division. Generate collects the distinct divisions of every
 * progression format in the competition. CreateDivision merges all distances of equal length,
 * CreateDistance reduces results to one best time per skater and ranks them, and CreateSkater
 * builds the output record. The report is marked internal use.
 */
using System.IO;
using System.Linq;

using Spin.Pillars.Extensions;
using FileSystem = Spin.Pillars.FileSystem;

namespace OBLAVAN.Tempus.Reports;

public class TimeClassificationReport : Report
{
    public static TimeClassificationReport Load(FileSystem.File file) => Report.Load<TimeClassificationReport>(file);

    public static TimeClassificationReport Generate(Competition competition)
    {
        // Distinct drops a division that is reached from more than one format, using the division
        // type's equality.
        return Generate(competition, competition.Formats
            .OfType<Formats.Progression.ProgressionFormat>()
            .SelectMany(x => x.Divisions)
            .Distinct());
    }

    public static TimeClassificationReport Generate(Competition competition, IEnumerable<Formats.Progression.ProgressionDivision> divisions)
    {
        return new TimeClassificationReport(competition.Name, divisions.Select(CreateDivision));
    }

    static Division CreateDivision(Formats.Progression.ProgressionDivision division)
    {
        // Distances of the same meters, such as two 500 m races, are merged, so their results are
        // ranked together. Lengths appear in first-seen order.
        return new Division(division.Division.Name,
            division.Distances.Select(x => x.Meters).Distinct()
                .Select(x => CreateDistance(x, division.Distances.Where(y => y.Meters == x).SelectMany(y => y.AllResults)))
                .ToList());
    }

    static Distance CreateDistance(int meters, IEnumerable<RaceResult> results)
    {
        // Results without an official time are dropped, and each skater keeps their lowest time.
        // Ranks follow ascending time starting at 1. For example, A with 44.8 and 45.1 and B with
        // 44.9 gives A rank 1 at 44.8 and B rank 2. Equal times still get consecutive ranks in
        // grouping order.
        return new Distance(meters,
            results
                .Where(x => x.OfficialTime != null)
                .GroupBy(x => x.Skater)
                .Select(x => (Skater: x.Key, Time: x.Min(y => y.OfficialTime!.Value)))
                .OrderBy(x => x.Time)
                .Select((x, index) => CreateSkater(x.Skater, index+1, x.Time))
                .ToList());
    }

    static Skater CreateSkater(Tempus.Skater skater, int rank, TimeSpan time)
    {
        return new Skater(rank, skater.Number, skater.DisplayName, time);
    }

    public string? CompetitionName { get; set; }
    public List<Division> Divisions { get; set; }

    /// <summary>
    /// ToList runs the lazy division projection once, here, so later reads of Divisions do not
    /// rebuild it.
    /// </summary>
    public TimeClassificationReport(string? competitionName, IEnumerable<Division> divisions)
    {
        CompetitionName = competitionName;
        Divisions = divisions.ToList();
        FileName = "Time Classification";
    }

    public record Division(string? Name, List<Distance> Distances);

    public record Distance(int Meters, List<Skater> Skaters);

    public record Skater(int Rank, int? Number, string? Name, TimeSpan Time);

    public override string Name => "Time Classification";
    public string? EventName { get; set; } = "Time Classification";
    public override string FileName { get; set; }
    public override ReportType Type => ReportType.TimeClassification;
    public override bool IsInternalUse => true;
}
