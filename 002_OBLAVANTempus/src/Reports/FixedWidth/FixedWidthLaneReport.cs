/*
 * Lays out a lane report as fixed-width text columns. A title block is written only when
 * IncludeHeader is set. The column header and the seed rows follow, ordered by group, and each row
 * shows number, position, every seed value, group, heat and comment. Padded interpolation aligns
 * the columns, and a blank line closes the text.
 */
using System.Text;

using OBLAVAN.FinishLynx;

namespace OBLAVAN.Tempus.Reports.FixedWidth;

public class FixedWidthLaneReport : FixedWidthReportViewModel
{
    public LaneReport? Report => base.Report as LaneReport;

    public FixedWidthLaneReport(LaneReport report) : base(report)
    {
    }

    public override string Generate()
    {
        StringBuilder result = new();

        if (IncludeHeader)
        {
            result.AppendLine("Seed Report");
            result.AppendLine(Report!.RoundName);
            result.AppendLine();
        }

        // The header words follow the column order of the rows below, which put seeds before
        // group and heat.
        result.Append("#    Pos  ");

        foreach (var source in Report!.SeedSources)
        {
            // Right-aligned in 12 characters. A longer value is written in full and pushes the
            // later columns to the right.
            result.Append($"{source,12}");
        }

        result.AppendLine("Grp  Heat");

        // OrderBy is stable, so seeds in the same group keep their order from Seeds.
        foreach (var seed in Report!.Seeds.OrderBy(x => x.Group))
        {
            // Left-aligned in 5 characters, for example number 7 becomes "7" followed by four
            // spaces.
            result.Append($"{seed.Number,-5}");
            result.Append($"{seed.Position,-5}");

            foreach (var factor in seed.Seeds)
            {
                result.Append($"{factor,12}");
            }

            result.Append($"{seed.Group,-5}");
            result.Append($"{seed.Heat,-3}");
            result.Append(seed.Comment);

            result.AppendLine();
        }

        result.AppendLine();

        return result.ToString();
    }
}
