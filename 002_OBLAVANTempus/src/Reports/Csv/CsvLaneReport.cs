/*
 * Renders a lane report as comma-separated text. It writes a title, the round name and a header
 * listing each seed source between position and group. It then writes one line per seed, sorted by
 * group, then heat, then position, holding the seed's number, name, position, its seed values,
 * group, heat and comment.
 */
using System.Text;

using Spin.Pillars.Extensions;

namespace OBLAVAN.Tempus.Reports.Csv;

public class CsvLaneReport : CsvReportViewModel
{
    public LaneReport? Report => base.Report as LaneReport;

    public CsvLaneReport(LaneReport report) : base(report)
    {
    }

    public override string Generate()
    {
        StringBuilder result = new();

        result.AppendLine("Lane Report");
        result.AppendLine(Report!.RoundName);
        result.AppendLine();
        result.AppendLine($"#, Name, Position, {Report!.SeedSources.Join(", ", ", ")}, Group, Heat");

        foreach (var seed in Report!.Seeds
            .OrderBy(x => x.Group)
            .ThenBy(x => x.Heat)
            .ThenBy(x => x.Position))
        {
            // The fixed values and the seed's own values are merged into one sequence so that Join
            // places a separator between every pair.
            result.AppendLine(new object[] { seed.Number, seed.Name, seed.Position}
                .Concat(seed.Seeds)
                .Concat(new object[] { seed.Group, seed.Heat, seed.Comment })
                .Join(", ", ", "));
        }

        return result.ToString();
    }
}
