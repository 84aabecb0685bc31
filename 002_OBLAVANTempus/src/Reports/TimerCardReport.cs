/*
 * Builds timer-card data for a single progression race. Generate copies the competition and event
 * names, race and heat numbers and the heat count of the race's group. It then lists the assigned
 * skaters in position order, each with number, name and an ordinal label. The file name carries
 * the race number, and the report is marked internal use.
 */
using System.IO;

using FileSystem = Spin.Pillars.FileSystem;

using OBLAVAN.Tempus.Formats.Progression;

namespace OBLAVAN.Tempus.Reports;

public class TimerCardReport : Report
{
    public static TimerCardReport Load(FileSystem.File file) => Report.Load<TimerCardReport>(file);

    /// <summary>
    /// TotalHeats counts the races in this race's group, so HeatOfN reads, for example, "Heat 2 of
    /// 3".
    /// </summary>
    public static TimerCardReport Generate(ProgressionRace race)
    {
        return new TimerCardReport()
        {
            CompetitionName = race.Event.Competition.Name,
            EventName = race.Event.Name,
            RaceNumber = race.Number,
            HeatNumber = race.Heat,
            TotalHeats = race.Group.Races.Count,
            Skaters = race.SkaterAssignments
                .OrderBy(x => x.Position)
                .Select(CreateSkater)
                .ToList(),
            FileName = $"Race {race.Number} Time Cards"
        };
    }

    /// <summary>
    /// Number!.Value throws InvalidOperationException when an assigned skater has no number, so
    /// every skater in the race must be numbered before Generate is called.
    /// </summary>
    static Skater CreateSkater(SkaterAssignment assignment)
    {
        return new Skater()
        {
            Number = assignment.Skater.Number!.Value,
            Position = assignment.Position,
            Name = assignment.Skater.DisplayName
        };
    }

    public string? CompetitionName { get; set; }
    public string? EventName { get; set; }
    public int RaceNumber { get; set; }
    public int HeatNumber { get; set; }
    public int TotalHeats { get; set; }
    public string HeatOfN => $"Heat {HeatNumber} of {TotalHeats}";

    public List<Skater> Skaters { get; set; }

    public override string Name => "Timer Cards";
    public override string FileName { get; set; }
    public override ReportType Type => ReportType.TimerCard;
    public override bool IsInternalUse => true;

    public class Skater
    {
        public int Position { get; set; }
        public int Number { get; set; }
        public string? Name { get; set; }

        /// <summary>
        /// Only positions 1 to 3 get their own suffix, and every other value takes "th", for
        /// example 4 becomes "4th".
        /// </summary>
        public string Nth => Position switch
        {
            3 => "3rd",
            2 => "2nd",
            1 => "1st",
            _ => $"{Position}th"
        };
    }

    /// <summary>
    /// Gives the same position-to-ordinal mapping as Skater.Nth, for a bare position number.
    /// </summary>
    public static string GetNth(int position) => position switch
    {
        3 => "3rd",
        2 => "2nd",
        1 => "1st",
        _ => $"{position}th"
    };
}
