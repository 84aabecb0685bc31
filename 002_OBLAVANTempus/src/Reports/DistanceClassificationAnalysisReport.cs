/*
 * Builds a classification-analysis report for one progression distance, one row per ranked skater
 * with rank, number, name, affiliation, tags, total distance points and the text of its ranking
 * factors. Generate takes the selectors from the distance's rules or explicit ones and turns them
 * into header abbreviations. The constructor calls ToList on the lazily yielded rows, so they are
 * built at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Reports.Csv;

namespace OBLAVAN.Tempus.Reports;

public class DistanceClassificationAnalysisReport : Report, ICsvReport
{
    /// <summary>
    /// Sums the Points metric at distance level for a skater; each use reads only the first decimal
    /// value of the result.
    /// </summary>
    private static readonly MetricSelector _pointSelector = new MetricSelector(MetricLevel.Distance,
        MetricType.Points, MetricAggregate.Sum);

    public DistanceClassificationAnalysisReport()
    {
    }

    public DistanceClassificationAnalysisReport(string competitionName, string eventName, IEnumerable<SelectorAbbreviation> factors, IEnumerable<Row> rows)
    {
        CompetitionName = competitionName;
        EventName = eventName;
        Selectors = factors.ToList();
        Rows = rows.ToList();
        FileName = EventName + " Distance Classification Analysis";
    }
    
    public static DistanceClassificationAnalysisReport Generate(ProgressionDistance distance) =>
        Generate(distance, distance.Rules.Value.DistanceClassification);

    public static DistanceClassificationAnalysisReport Generate(ProgressionDistance distance, IEnumerable<MetricSelector> selectors) =>
        new(distance.Division.Division.Competition.Name, distance.Name, selectors.Select(x => new SelectorAbbreviation(x)).ToList(), GenerateRows(distance, selectors));

    private static IEnumerable<Row> GenerateRows(ProgressionDistance distance, IEnumerable<MetricSelector> selectors)
    {
        var allSkaters = distance.Division.Division.Skaters;
        var sortedSkaters = distance.Ranking;
        // Points are computed for every skater of the division, not only the ranked ones, and
        // keyed by skater; a ranked skater missing from the division would make the lookup below
        // throw.
        var points = allSkaters.Select(x => (x, ((DecimalMetric)_pointSelector.Execute(x, new SelectorContext(distance)))
            .Value.First())).ToDictionary(x => x.x, x => x.Item2);
        foreach (var rank in sortedSkaters)
        {
            // Every ranked skater must have a number, since the nullable value is unwrapped. The
            // club name wins over the free-text affiliation, and a ranking entry without factors
            // yields an empty list rather than null.
            yield return new Row(rank.Rank, rank.Skater.Number!.Value, rank.Skater.AbbreviatedName,
                rank.Skater.Club?.Name ?? rank.Skater.Affiliation, rank.Skater.Tags.Join(", "),
                points[rank.Skater], rank.Factors?.Select(x => x.Text).ToList() ?? new());
        }
    }

    public string CompetitionName { get; set; } = null!;
    public string EventName { get; set; } = null!;
    public List<SelectorAbbreviation> Selectors { get; set; } = null!;
    public List<Row> Rows { get; set; } = null!;

    public override string Name => "Distance Classification Analysis";

    public override string FileName { get; set; } = null!;
    public override ReportType Type => ReportType.DistanceClassification;

    public record Row(int? Rank, int SkaterNumber, string SkaterName, string Affiliation, string SkaterTags, decimal? Points, List<string> Factors);

    public CsvReportViewModel GenerateCsvViewModel()
    {
        return new CsvDistanceClassificationReport(this);
    }
}
