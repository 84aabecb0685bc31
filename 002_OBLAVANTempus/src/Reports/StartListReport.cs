namespace OBLAVAN.Tempus.Reports;

/// <summary>
/// Start list of a round: its groups, each group's races and each race's skaters by start
/// position. Read from a saved report; the CSV view model renders it.
/// </summary>
public class StartListReport : Report
{
    public static StartListReport Load(File file) => Load<StartListReport>(file);

    public string? CompetitionName { get; set; }
    public string? RoundName { get; set; }
    public List<Group> Groups { get; set; } = null!;

    public override string Name => "Start List";
    public override string? FileName { get; set; }
    public override ReportType Type => ReportType.StartList;

    /// <summary>
    /// Qualifier counts are null where the group sends nobody on by place.
    /// </summary>
    public record Group(string? Name, int? DirectQualifiers, int? ExtraQualifiers, List<Race> Races);

    public record Race(string? Name, List<Assignment> Assignments);

    public record Assignment(int Position, int? SkaterNumber, string? SkaterName, string? SkaterAffiliation);
}
