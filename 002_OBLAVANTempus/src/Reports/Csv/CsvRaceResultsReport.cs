/*
 * Writes a results CSV with the competition name, the event name followed by " Results", and a
 * blank line. Then comes one block per heat, taken from every group in order: the heat name, one
 * row per result, and a blank line.
 */
namespace OBLAVAN.Tempus.Reports.Csv;

using System.Collections.Generic;
using System.Linq;
using System.Text;

public class CsvRaceResultsReport : CsvReportViewModel
{
    public RaceResultsReport Report
    {
        get { return base.Report as RaceResultsReport; }
    }

    public string CompetitionName
    {
        get { return this.Report.CompetitionName; }
    }
    public string EventName
    {
        get { return this.Report.EventName + " Results"; }
    }

    public IEnumerable<RaceResultsReport.Heat> Races
    {
        get { return this.Report.Groups.SelectMany(x => x.Heats); }
    }

    public CsvRaceResultsReport(RaceResultsReport report)
        : base(report)
    {
    }
    public override string Generate()
    {
        var csv = new StringBuilder();

        csv.AppendLine(this.CompetitionName);
        csv.AppendLine(this.EventName);
        csv.AppendLine();

        foreach (var heat in this.Races)
        {
            csv.AppendLine(heat.Name);

            // Results with a finish place come before those without. OrderByDescending is stable,
            // so each part keeps its original order.
            foreach (var result in heat.Results.OrderByDescending(x => x.FinishPlace.HasValue))
            {
                // Name and club are wrapped in quotes; a null time leaves its field empty.
                csv.Append($"{result.FinishPlace},{result.SkaterNumber},\"{result.SkaterName}\",{result.Time?.ToSkateResult()},\"{result.Club}\",");

                // When there are no points, the column is left empty, so Status stays in the same
                // column on every row.
                if (result.Points.HasValue)
                {
                    csv.Append(result.Points);
                }
                csv.Append(',');

                csv.Append(result.Status);
                csv.AppendLine();
            }

            csv.AppendLine();
        }

        return csv.ToString();
    }
}
