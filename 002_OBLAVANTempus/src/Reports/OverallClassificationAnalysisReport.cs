/*
 * Builds the overall classification report for one progression division, or reads a saved one back
 * from a file. Generate takes the competition and division names from the division, wraps each
 * metric selector in a SelectorAbbreviation, and turns the division's overall ranking into rows.
 * The constructor copies everything into lists and derives the file name from the division name.
 * The report can also be shown as CSV through a view model that wraps this instance.
 */
using System.Collections.Generic;
using System.Linq;
using Spin.Pillars.FileSystem;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Reports.Csv;

namespace OBLAVAN.Tempus.Reports;

public class OverallClassificationAnalysisReport : Report, ICsvReport
{
    public static OverallClassificationAnalysisReport Load(File file)
    {
        return Load<OverallClassificationAnalysisReport>(file);
    }

    public static OverallClassificationAnalysisReport Generate(ProgressionDivision division, IEnumerable<MetricSelector> selectors)
    {
        return new OverallClassificationAnalysisReport(
            division.Division.Competition.Name,
            division.Division.Name,
            selectors.Select(x => new SelectorAbbreviation(x)).ToList(),
            GenerateRows(division, selectors)
        );
    }

    private static IEnumerable<Row> GenerateRows(ProgressionDivision division, IEnumerable<MetricSelector> selectors)
    {
        var rankList = division.OverallRanking;
        // Rows come out in the order of OverallRanking, so the report keeps the division's ranking
        // order.
        foreach (var rank in rankList)
        {
            // A virtual rank gets a null Rank. Affiliation uses the club name when there is a club
            // and the skater's own Affiliation otherwise. Missing factors become an empty list, so
            // Factors is never null.
            yield return new Row(rank.IsVirtual ? null : rank.Rank, rank.Skater.Number.Value, rank.Skater.DisplayName, rank.Skater.Club?.Name ?? rank.Skater.Affiliation, rank.Factors?.Select(x => x.Text).ToList() ?? new());
        }
    }

    public string CompetitionName { get; set; }
    public string DivisionName { get; set; }

    public List<SelectorAbbreviation> Selectors { get; set; }

    public List<Row> Rows { get; set; }

    /// <summary>
    /// This constructor sets no properties, so every list and name stays null until assigned.
    /// </summary>
    public OverallClassificationAnalysisReport()
    {
        
    }

    public OverallClassificationAnalysisReport(
        string competitionName, 
        string eventName, 
        IEnumerable<SelectorAbbreviation> factors, 
        IEnumerable<Row> rows
        )
    {
        CompetitionName = competitionName;
        DivisionName = eventName;
        // Calling ToList here runs the lazy GenerateRows iterator once, so the ranking is read
        // when the report is built and not each time Rows is enumerated.
        Selectors = factors.ToList();
        Rows = rows.ToList();

        // For a division named "Men A", the file name becomes "Overall Classification - Men A".
        FileName = "Overall Classification - " + DivisionName;
    }

    public record Row(int? Rank, int SkaterNumber, string SkaterName, string Affiliation, List<string> Factors);

    public override string Name => "Overall Classification";
    public override string FileName { get; set; }
    public override ReportType Type => ReportType.OverallClassification;

    public CsvReportViewModel GenerateCsvViewModel()
    {
        return new CsvOverallClassificationReport(this);
    }
}
