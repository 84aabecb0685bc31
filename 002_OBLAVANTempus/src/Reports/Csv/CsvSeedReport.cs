/*
 * Writes a seed report CSV with one column per selector between the fixed columns, listing seeds
 * by rank.
 */
namespace OBLAVAN.Tempus.Reports.Csv;

using System.Linq;
using System.Text;

public class CsvSeedReport : CsvReportViewModel
{
    public SeedAnalysisReport Report
    {
        get { return base.Report as SeedAnalysisReport; }
    }

    public CsvSeedReport(SeedAnalysisReport report)
        : base(report)
    {
    }
    public override string Generate()
    {
        var csv = new StringBuilder();
        csv.AppendLine("Seed Report");
        csv.AppendLine(this.Report.RoundName);
        csv.AppendLine();

        var selectors = this.Report.Selectors.Select(x => x.Description).Join(", ", ", ");
        csv.AppendLine($"#,Name,Previous Group,Previous Status,{selectors},Seeding,Draw Order,Group");

        foreach (var seed in this.Report.Seeds.OrderBy(x => x.Rank))
        {
            // Each row follows the header by position: number, quoted name, previous group and
            // status, one quoted factor per selector, then OriginalHeat under Seeding, Heat under
            // Draw Order, and Group.
            csv.AppendLine(new object?[] { seed.Number, $"\"{seed.Name}\"", seed.PreviousGroup, seed.PreviousStatus }.Concat(seed.Factors.Select(x => $"\"{x}\"")).Concat(new object[] { seed.OriginalHeat, seed.Heat, seed.Group }).Join(",", ", "));
        }

        return csv.ToString();
    }
}
