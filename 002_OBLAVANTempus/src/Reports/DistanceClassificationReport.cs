/*
 * Builds the classification table for one progression distance, with one column per round and one
 * row per ranked skater. Each row holds rank, identity, total points, a short code for each
 * round's result and the best official time. GenerateRows walks the ranking, reads points computed
 * beforehand for the whole division and formats each round's result through ResultToString.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Reports.Csv;

namespace OBLAVAN.Tempus.Reports;

public class DistanceClassificationReport : Report
{
    private static readonly MetricSelector _pointSelector = new MetricSelector(MetricLevel.Distance,
        MetricType.Points, MetricAggregate.Sum);

    public static DistanceClassificationReport Generate(ProgressionDistance distance) =>
        new(distance.Division.Division.Competition.Name, distance.Name, distance.Rounds.Select(x => x.Type),
            GenerateRows(distance));

    private static IEnumerable<Row> GenerateRows(ProgressionDistance distance)
    {
        var allSkaters = distance.Division.Division.Skaters;
        var sortedSkaters = distance.Ranking;
        var points = allSkaters.Select(x => (x, ((DecimalMetric)_pointSelector.Execute(x, new SelectorContext(distance)))
            .Value.First())).ToDictionary(x => x.x, x => x.Item2);
        foreach (var rank in sortedSkaters)
        {
            yield return new(
                rank.IsVirtual ? null : rank.Rank,
                rank.Skater.Number!.Value,
                rank.Skater.DisplayName,
                rank.Skater.Club?.Name ?? rank.Skater.Affiliation,
                rank.Skater.Tags.Join(", "),
                points[rank.Skater],
                distance.Rounds.Select(x => ResultToString(x.Results.FirstOrDefault(a => a.Skater == rank.Skater))).ToList(),
                distance.AllResults.Any(x => x.Skater == rank.Skater && x.OfficialTime.HasValue)
                    ? distance.AllResults.Where(x => x.Skater == rank.Skater && x.OfficialTime.HasValue)
                        .Min(x => x.OfficialTime!.Value)
                    : null);
        }
    }

    /// <summary>
    /// A sanction's abbreviation wins over any place. No result or no place gives an empty string.
    /// Otherwise the place is prefixed with the group letter unless the race is not a progression
    /// race or is a non-final round of an elimination distance; &amp;&amp; binds tighter than ||.
    /// For example, place 2 in group A of a final gives "A2", and place 3 in a non-final round of
    /// an elimination distance gives "3".
    /// </summary>
    private static string ResultToString(RaceResult? result)
    {
        if (result == null)  return string.Empty;
            
        if (result.Sanctions.Any())
        {
            return result.Sanctions.First().Code.Abbreviation;
        }

        if (result.FinishPlace == null)
            return string.Empty; 
            
        var race = result.Race as ProgressionRace;
        return race == null || race.Round.Type != Round.Final && race.Group.Round.Distance.IsElimination
            ? result.FinishPlace.ToString()
            : $"{race.Group.Letter}{result.FinishPlace}";
    }

    public string CompetitionName { get; set; } = null!;
    public string EventName { get; set; } = null!;
    public List<Round> Rounds { get; set; } = null!;
    public List<Row> Rows { get; set; } = null!;

    public override string Name => "Distance Classification";

    public override string FileName { get; set; } = null!;
    public override ReportType Type => ReportType.DistanceClassification;

    public DistanceClassificationReport()
    {
    }

    public DistanceClassificationReport(string competitionName, string eventName, IEnumerable<Round> rounds, IEnumerable<Row> rows)
    {
        CompetitionName = competitionName;
        EventName = eventName;
        Rounds = rounds.ToList();
        Rows = rows.ToList();
        FileName = EventName + " Distance Classification";
    }

    public record Row(
        int? Rank,
        int SkaterNumber, string SkaterName,
        string Affiliation, string SkaterTags, decimal? Points, List<string> RoundResults, TimeSpan? BestTime);
}
