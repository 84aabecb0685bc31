/*
 * Turns a distance classification analysis report into CSV text. It writes a title block, then a
 * header of fixed columns including skater status and points, plus one column per selector. After
 * that it writes one line per row, where the name, affiliation, status tags and each factor are
 * quoted and the rank, number and points are not. Each cell carries its own trailing comma.
 */
using System.Text;
using Spin.Pillars.Extensions;

namespace OBLAVAN.Tempus.Reports.Csv;

internal class CsvDistanceClassificationReport : CsvReportViewModel
{
    /// <summary>
    /// Null if the wrapped report is not a distance classification analysis; Generate and the name
    /// properties dereference it without a check.
    /// </summary>
    public DistanceClassificationAnalysisReport? Report => base.Report as DistanceClassificationAnalysisReport;

    public string? CompetitionName => Report!.CompetitionName;
    public string? EventName => $"{Report!.EventName} Distance Classification";

    public CsvDistanceClassificationReport(DistanceClassificationAnalysisReport report) : base(report)
    {
    }

    public override string Generate()
    {
        StringBuilder result = new();

        result.AppendLine(CompetitionName);
        result.AppendLine(EventName);
        result.AppendLine();

        result.Append("Rank,No,Name,Affil,Skater Status,Points,");

        foreach (var selector in Report!.Selectors)
        {
            result.Append(selector);
            result.Append(',');
        }

        result.AppendLine();

        foreach (var row in Report!.Rows)
        {
            // Points are written unquoted, like rank and number, while the text fields are wrapped
            // in double quotes.
            result.Append($"{row.Rank},{row.SkaterNumber},\"{row.SkaterName}\",\"{row.Affiliation}\",\"{row.SkaterTags}\",{row.Points},");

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
