/*
 * Builds a ranking of one division's skaters over one distance, ordered by a list of metric
 * selectors, and can wrap itself in a CSV view model. The distance-based Generate reads the
 * selectors from that distance's rules and passes them to the division-based overload. That
 * overload names one factor column per selector metric and builds rows from ComputedSkaterRank.
 * The constructor copies factors and rows into lists and derives the file name from the event
 * name; Load defers to the base Report loader.
 */
using System.Linq;
using Spin.Pillars.FileSystem;
using System.Collections.Generic;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Reports.Csv;

namespace OBLAVAN.Tempus.Reports;

public class CombinedDistanceClassificationReport : Report, ICsvReport
{
    /// <summary>
    /// Rank is nullable, so a skater can be listed without a rank; Factors holds each ranking
    /// factor's text.
    /// </summary>
    public record Row(int? Rank, int SkaterNumber, string SkaterName, string Affiliation, List<string> Factors);

    public static CombinedDistanceClassificationReport Load(File file) => Load<CombinedDistanceClassificationReport>(file);

    public static CombinedDistanceClassificationReport Generate(ProgressionDistance distance)
    {
        // Reads Rules.Value, so the distance must have rules set.
        return Generate(distance.Division, distance.Meters, distance.Rules.Value.CombinedDistanceClassification);
    }

    /// <summary>
    /// First throws if the division has no distance with exactly these meters; for example,
    /// division "Men" and 500 give the event name "Men's 500".
    /// </summary>
    public static CombinedDistanceClassificationReport Generate(ProgressionDivision division, int distance, IEnumerable<MetricSelector> selectors)
    {
        return new CombinedDistanceClassificationReport(
            division.Division.Competition.Name,
            $"{division.Division.Name}'s {distance}",
            selectors.Select(x => x.Metric.Value.ToString()).ToList(),
            GenerateRows(division.Distances.First(x => x.Meters == distance), selectors)
        );
    }
    private static IEnumerable<Row> GenerateRows(ProgressionDistance distance, IEnumerable<MetricSelector> selectors)
    {
        // ToList runs the ranking once, before any row is yielded; rows stay lazy until the
        // constructor's ToList.
        var computedSkaterRank = ComputedSkaterRank.Compute(distance.Division.Division.Skaters, selectors, new SelectorContext(distance)).ToList();
        foreach (var skaterRank in computedSkaterRank)
        {
            yield return new(
                skaterRank.Rank,
                skaterRank.Skater.Number!.Value,
                skaterRank.Skater.AbbreviatedName!,
                skaterRank.Skater.Affiliation!,
                skaterRank.Factors.Select(x => x.Text).ToList()
            );
        }
    }

    public string CompetitionName { get; set; }

    public string EventName { get; set; }

    public List<string> Factors { get; set; }

    public List<Row> Rows { get; set; }

    public override string Name => "Combined Distance Classification";

    public override string FileName { get; set; }

    public override ReportType Type => ReportType.CombinedDistanceClassification;

    public CombinedDistanceClassificationReport(string competitionName, string eventName, IEnumerable<string> factors, IEnumerable<Row> rows)
    {
        CompetitionName = competitionName;
        EventName = eventName;
        Factors = factors.ToList();
        Rows = rows.ToList();

        // For example, "Men's 500 Combined Distance Classification".
        FileName = EventName + " Combined Distance Classification";
    }
    public CsvReportViewModel GenerateCsvViewModel()
    {
        return new CsvCombinedDistanceClassificationReport(this);
    }
}
