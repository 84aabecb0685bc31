namespace OBLAVAN.Tempus.Reports;

/// <summary>
/// Lane analysis of a round: each skater's start position, group and heat with the seeds behind
/// them. Read from a saved report; the CSV and fixed-width view models render it.
/// </summary>
public class LaneReport : Report
{
    public static LaneReport Load(File file) => Load<LaneReport>(file);

    public string? RoundName { get; set; }

    /// <summary>
    /// One heading per seed column; every row's Seeds follow this order.
    /// </summary>
    public List<SelectorAbbreviation> SeedSources { get; set; } = null!;
    public List<Seeding> Seeds { get; set; } = null!;

    public override string Name => "Lane Report";
    public override string? FileName { get; set; }
    public override ReportType Type => ReportType.LaneAnalysis;
    public override bool IsInternalUse => true;

    public record Seeding(int? Number, string? Name, int? Position, List<string?> Seeds, char? Group, int? Heat, string? Comment);
}
