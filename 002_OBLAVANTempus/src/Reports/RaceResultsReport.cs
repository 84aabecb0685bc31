/*
 * Builds printable race-result snapshots from progression rounds at three scopes: the whole
 * competition, one round, or one group. Each Generate overload picks the groups, then CreateGroup,
 * CreateHeat and CreateResult flatten them into nested Group, Heat and Result records. Load reads
 * a saved report back from a file, and GenerateCsvViewModel hands the report to the CSV exporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Reports.Csv;

namespace OBLAVAN.Tempus.Reports;

public class RaceResultsReport : Report, ICsvReport
{
    public string CompetitionName { get; set; }
    public string EventName { get; set; }
    public override string Name => "Race Results";
    public override string FileName { get; set; }
    public List<Group> Groups { get; set; }
    public int EventNumber { get; set; }
    public override ReportType Type => ReportType.RaceResults;

    private RaceResultsReport() { }

    private RaceResultsReport(string competitionName, string eventName, IEnumerable<Group> groups, int eventNumber, string fileName)
    {
        CompetitionName = competitionName;
        EventName = eventName;
        Groups = groups.ToList();
        EventNumber = eventNumber;
        FileName = fileName;
    }

    public static RaceResultsReport Load(Spin.Pillars.FileSystem.File file) => Load<RaceResultsReport>(file);

    public static RaceResultsReport Generate(Competition competition)
    {
        // Only raced events that are progression rounds are used, in event-number order. A final
        // contributes just its first group because CreateGroup already gathers every race of a
        // final round.
        var groups = competition
            .Events
            .Where(x => x.IsRaced)
            .OrderBy(x => x.Number)
            .OfType<ProgressionRound>()
            .SelectMany(x => x.Type == Round.Final ? x.Groups.Take(1) : x.Groups)
            .Select(CreateGroup);

        // The competition-wide report uses event number 0 and fixed event and file names.
        return new RaceResultsReport(competition.Name, "All Races", groups, 0, "All Race Results");
    }

    public static RaceResultsReport Generate(ProgressionRound round)
    {
        var competitionName = round.Distance.Division.Division.Competition.Name;
        var eventName = round.Name;
        // A final becomes one group, built from its first group. Other rounds list their groups in
        // letter order.
        var groups = round.Type == Round.Final
            ? new[] { CreateGroup(round.Groups.First()) }
            : round.Groups.OrderBy(x => x.Letter).Select(CreateGroup);

        return new RaceResultsReport(competitionName, eventName, groups, round.Number, $"#{round.Number} - {round.Name} Results");
    }

    public static RaceResultsReport Generate(ProgressionGroup group) => new RaceResultsReport(
        group.Round.Competition.Name,
        group.Name,
        new[] { CreateGroup(group) },
        group.Round.Number,
        group.Name + " Results");

    private static Group CreateGroup(ProgressionGroup group)
    {
        // A non-final group is named by its letter and shows only its own races. A final takes the
        // round's name and all of the round's raced races, but uses the qualifier counts of the
        // group passed in.
        if (group.Round.Type != Round.Final)
        {
            return new Group(
                $"Group {group.Letter}",
                group.DirectQualifiers,
                group.ExtraQualifiers,
                group.Races.Where(x => x.IsRaced).OrderBy(x => x.Number).Select(CreateHeat).ToList());
        }

        return new Group(
            group.Round.Name,
            group.DirectQualifiers,
            group.ExtraQualifiers,
            group.Round.Races.Where(x => x.IsRaced).OrderBy(x => x.Number).Select(CreateHeat).ToList());
    }

    private static Heat CreateHeat(ProgressionRace race)
    {
        // When the group has direct qualifiers, the label is the race's 1-based position in the
        // group, so the second of three races reads "Heat 2 of 3". Otherwise the label is
        // "<letter> Final". Results without a finish place sort as 999, after every placed skater.
        return new Heat(
            race.Group.DirectQualifiers != null
                ? $"Heat {race.Group.Races.IndexOf(race) + 1} of {race.Group.Races.Count}"
                : $"{race.Group.Letter} Final",
            race.Number,
            race.Results.OrderBy(x => x.FinishPlace ?? 999).Select(CreateResult).ToList());
    }

    private static Result CreateResult(RaceResult result)
    {
        // A skater without a number makes .Value throw. Points are always null. The status is the
        // sanction abbreviations if any exist, otherwise "Q" for a qualifier, otherwise
        // "ADV-<group>" or "ADV" when advanced by an official.
        return new Result(
            result.FinishPlace,
            result.Skater.Number!.Value,
            result.Skater.DisplayName,
            result.OfficialTime,
            result.OfficialTime?.ToSkateResult(),
            null,
            result.Sanctions.Any() ? result.Sanctions.Select(x => x.Code.Abbreviation).Join(", ", ", ") :
                result.IsDirectQualifier || result.IsExtraQualifier ? "Q" :
                result.IsAdvancedByOfficial ? result.AdvancedToGroup.HasValue ? $"ADV-{result.AdvancedToGroup}" : "ADV" : null,
            result.Skater.Club?.Name ?? result.Skater.Affiliation
        );
    }

    public record Group(
        string Name,
        int? DirectQualifiers,
        int? ExtraQualifiers,
        List<Heat> Heats
    );

    public record Heat(
        string Name,
        int RaceNumber,
        List<Result> Results
    );

    public record Result(
        int? FinishPlace,
        int SkaterNumber,
        string SkaterName,
        TimeSpan? Time,
        string TimeF,
        decimal? Points,
        string? Status,
        string? Club
    );

    public CsvReportViewModel GenerateCsvViewModel() => new CsvRaceResultsReport(this);
}
