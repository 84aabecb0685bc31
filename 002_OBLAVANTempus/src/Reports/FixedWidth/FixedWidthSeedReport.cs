/*
 * Lays out a seed analysis report as fixed-width text. It writes an optional title block, a header
 * with one 12-character right-aligned column per selector, and one row per seed sorted by group
 * and then rank. Each row holds number, previous group, group, original heat and heat, left-padded
 * to 5 or 3 characters, followed by each factor right-aligned in 12.
 */
using System.Text;

using Spin.Pillars.Extensions;

using OBLAVAN.FinishLynx;

namespace OBLAVAN.Tempus.Reports.FixedWidth;

public class FixedWidthSeedReport : FixedWidthReportViewModel
{
    public SeedAnalysisReport? Report => base.Report as SeedAnalysisReport;

    public FixedWidthSeedReport(SeedAnalysisReport report) : base(report)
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

        result.Append("#    Grp  Heat ");

        foreach (var source in Report!.Selectors)
        {
            result.Append($"{source,12}");
        }

        result.AppendLine();

        // Sorting by group first and then rank keeps each group's seeds together in rank order.
        foreach (var seed in Report!.Seeds.OrderBy(x => x.Group).ThenBy(x => x.Rank))
        {
            result.Append($"{seed.Number,-5}");
            result.Append($"{seed.PreviousGroup,-5}");
            result.Append($"{seed.Group,-5}");
            // Heats get only 3 characters, so a heat number of 3 or more digits runs into the next
            // column.
            result.Append($"{seed.OriginalHeat,-3}");
            result.Append($"{seed.Heat,-3}");

            foreach (var factor in seed.Factors)
            {
                result.Append($"{factor,12}");
            }

            result.AppendLine();
        }

        result.AppendLine();

        return result.ToString();
    }
}
