/*
 * Writes a start list CSV made of three title lines and a blank line, then each group's name line
 * and its races. Each race is written as a name line, one row per assignment, and a blank line.
 */
namespace OBLAVAN.Tempus.Reports.Csv;

using System.Collections.Generic;
using System.Text;

public class CsvStartListReport : CsvReportViewModel
{
    public StartListReport Report
    {
        get { return base.Report as StartListReport; }
    }

    public CsvStartListReport(StartListReport report)
        : base(report)
    {
    }

    public override string Generate()
    {
        var csv = new StringBuilder();

        csv.AppendLine(this.Report.CompetitionName);
        csv.AppendLine(this.Report.RoundName);
        csv.AppendLine("Start List");
        csv.AppendLine();

        foreach (var group in this.Report.Groups)
        {
            // The extra-qualifier suffix is written only when DirectQualifiers is also set; with
            // ExtraQualifiers 2, a group named A gets the line A+(2).
            if (group.DirectQualifiers is not null)
            {
                csv.Append(group.Name);

                if (group.ExtraQualifiers is not null)
                {
                    csv.AppendLine($"+({group.ExtraQualifiers})");
                }
                else
                {
                    csv.AppendLine();
                }
            }
            else
            {
                csv.AppendLine(group.Name);
            }

            foreach (var race in group.Races)
            {
                csv.AppendLine(race.Name);

                foreach (var assignment in race.Assignments)
                {
                    // Skater name and affiliation are quoted; position and number are not.
                    csv.AppendLine($"{assignment.Position},{assignment.SkaterNumber},\"{assignment.SkaterName}\",\"{assignment.SkaterAffiliation}\"");
                }
                csv.AppendLine();
            }
        }

        return csv.ToString();
    }
}
