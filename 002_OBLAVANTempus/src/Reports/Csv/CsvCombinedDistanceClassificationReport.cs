/*
 * Turns a combined distance classification report into CSV text. It writes the competition name,
 * an event line and a blank line, then a header row with fixed columns followed by one column per
 * factor. After that it writes one line per row with rank, number, quoted name and affiliation,
 * and each factor quoted. Every cell adds its own trailing comma, so each header and data line
 * ends with a comma.
 */
using System.Text;
using Spin.Pillars.Extensions;

namespace OBLAVAN.Tempus.Reports.Csv;

internal class CsvCombinedDistanceClassificationReport : CsvReportViewModel
{
    /// <summary>
    /// Null when the wrapped report is another type; the members below use the null-forgiving
    /// operator and assume it is not.
    /// </summary>
    public CombinedDistanceClassificationReport? Report => base.Report as CombinedDistanceClassificationReport;

    public string? CompetitionName => Report!.CompetitionName;
    /// <summary>
    /// Joins the event name and the report name with one space, for example "500m" and "Final" give
    /// "500m Final".
    /// </summary>
    public string? EventName => $"{Report!.EventName} {Report!.Name}";

    public CsvCombinedDistanceClassificationReport(CombinedDistanceClassificationReport report) : base(report)
    {
    }

    public override string Generate()
    {
        StringBuilder result = new();

        result.AppendLine(CompetitionName);
        result.AppendLine(EventName);
        result.AppendLine();

        result.Append("Rank,No,Name,Affil,");

        foreach (var factor in Report!.Factors)
        {
            result.Append(factor);
            result.Append(',');
        }

        result.AppendLine();

        foreach (var row in Report!.Rows)
        {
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
