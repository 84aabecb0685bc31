/*
 * Turns an overall classification analysis report into CSV text. It writes the competition name,
 * an event line built from the division name and a blank line. It then writes a header with fixed
 * columns plus one per selector, and one line per row with rank, number, quoted name and
 * affiliation, and each factor quoted. Every line ends with a comma because each cell appends its
 * own.
 */
using System.Text;
using Spin.Pillars.Extensions;

namespace OBLAVAN.Tempus.Reports.Csv;

internal class CsvOverallClassificationReport : CsvReportViewModel
{
    /// <summary>
    /// Null when the wrapped report is another type; the properties and Generate below assume it is
    /// not.
    /// </summary>
    public OverallClassificationAnalysisReport? Report => base.Report as OverallClassificationAnalysisReport;

    public string? CompetitionName => Report!.CompetitionName;
    public string? EventName => $"Overall Classifiction - {Report!.DivisionName}";

    public CsvOverallClassificationReport(OverallClassificationAnalysisReport report) : base(report)
    {
    }

    public override string Generate()
    {
        StringBuilder result = new();

        result.AppendLine(CompetitionName);
        result.AppendLine(EventName);
        result.AppendLine();

        result.Append("Rank,No,Name,Affil,");

        foreach (var selector in Report!.Selectors)
        {
            result.Append(selector);
            result.Append(',');
        }

        result.AppendLine();

        foreach (var row in Report!.Rows)
        {
            // Name and affiliation are quoted so that commas inside them stay in one cell.
            result.Append($"{row.Rank},{row.SkaterNumber},\"{row.SkaterName}\",\"{row.Affiliation}\",");

            foreach (var factor in row.Factors)
            {
                result.Append('"');
                result.Append(factor);
                result.Append('"');
                result.Append(',');
            }

            result.AppendLine();
        }

        return result.ToString();
    }
}
