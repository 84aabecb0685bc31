/*
 * Reads an events sheet from a finals workbook into Row objects, then builds progression divisions
 * and distances on the competition from them. Parse finds the columns by header, with aliases, and
 * reads the table. It skips rows whose first cell is blank and parses the rest in sheet order. It
 * then creates the events, registers the progression format only if it got distances, copies rules
 * onto divisions, and renumbers events and races. GenerateRounds relies on the FinalsDistance set
 * during Parse, so Parse must run first; it then assigns each event number to a generated round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;
using Spin;
using OBLAVAN.Tempus.Formats;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Formats.Progression.Tables;

namespace OBLAVAN.Tempus.IO.Excel.Finals;

public class EventDataSheet : ExcelDataSheet<EventColumn, Skater>
{
    public class Row
    {
        /// <summary>
        /// Blank or whitespace cells are skipped, so their properties keep defaults (0, null or the
        /// first enum value). A column with no case here throws NotImplementedException. Races is
        /// never set here.
        /// </summary>
        public static Row Parse(IEnumerable<(EventColumn Column, string Data)> data)
        {
            var row = new Row();

            foreach (var kv in data)
            {
                if (string.IsNullOrWhiteSpace(kv.Data))
                    continue;

                switch (kv.Column)
                {
                    case EventColumn.Number:
                        if (!int.TryParse(kv.Data, out var number))
                            throw new Exception($"'{kv.Data}' is not a valid event number");
                        row.Number = number;
                        break;

                    case EventColumn.Division:
                        row.Division = kv.Data;
                        break;

                    case EventColumn.Gender:
                        if (!Parsing.TryParseGender(kv.Data, out var gender))
                            throw new Exception($"'{kv.Data}' is not a valid gender");
                        row.Gender = gender;
                        break;

                    case EventColumn.Distance:
                        if (!int.TryParse(kv.Data, out var distance))
                            throw new Exception($"'{kv.Data}' is not a valid distance");
                        row.Distance = distance;
                        break;

                    case EventColumn.Round:
                        // "Super Final", in any case, becomes a Final round with IsSuperFinal set;
                        // CreateEvent then requires the "Super Final" qualification table for it.
                        if (string.Equals(kv.Data, "Super Final", StringComparison.OrdinalIgnoreCase))
                        {
                            row.Round = Formats.Progression.Round.Final;
                            row.IsSuperFinal = true;
                        }
                        else
                        {
                            if (!Parsing.TryParseRound(kv.Data, out var round))
                                throw new Exception($"'{kv.Data}' is not a valid round");
                            row.Round = round;
                        }
                        break;

                    case EventColumn.Format:
                        // The enum name is tried first, then the alias dictionary, so a spaced
                        // label such as "All Finals" still maps to AllFinals.
                        if (!Enum.TryParse(kv.Data, out RacingFormat format) &&
                            !_racingFormatAliases.TryGetValue(kv.Data, out format))
                        {
                            throw new Exception($"'{kv.Data}' is not a valid racing format");
                        }
                        row.Format = format;
                        break;

                    case EventColumn.OnTheLine:
                        row.SkatersOnLine = kv.Data;
                        break;

                    case EventColumn.Rules:
                        row.Rules = kv.Data;
                        break;

                    case EventColumn.QualificationTable:
                        row.QualificationTable = kv.Data;
                        break;

                    default:
                        throw new NotImplementedException(kv.Column.ToString());
                }
            }

            return row;
        }

        public int Number { get; set; }
        public string Division { get; set; }
        public Gender Gender { get; set; }
        public int Distance { get; set; }
        public Round Round { get; set; }
        public int Races { get; set; }
        public string SkatersOnLine { get; set; }
        public RacingFormat Format { get; set; }
        public string QualificationTable { get; set; }
        public string Rules { get; set; }

        public bool IsSuperFinal { get; set; }
        /// <summary>
        /// Stays null until CreateEvent assigns the distance this row belongs to.
        /// </summary>
        public ProgressionDistance FinalsDistance { get; set; }

        /// <summary>
        /// Rows are built only through Parse.
        /// </summary>
        private Row()
        {
        }
    }

    private ProgressionFormat _progressionFormat;

    protected override List<(string, EventColumn)> ColumnAliases => EventColumnAliases;

    public List<Row> Rows { get; } = new();

    public EventDataSheet(Competition competition, Workbook workbook, SheetData data) : base(competition, workbook, data)
    {
    }

    public override void Parse()
    {
        var cols = IdentifyColumns(0, 0).ToList();

        var _ = cols.ToDictionary(x => x.Index, x => x.Column);

        _progressionFormat = new ProgressionFormat(Competition);

        // Each row is read as wide as the highest identified column index plus one, so
        // row[x.Index] below stays in range; rows with a blank first cell, such as trailing empty
        // lines, are dropped.
        foreach (var row in Workbook
                 .ReadTable(Sheet, cols.Max(x => x.Index) + 1, 0, 1)
                 .Select(x => x.Select(y => y?.Trim()).ToList())
                 .Where(x => !string.IsNullOrWhiteSpace(x.First())))
        {
            Rows.Add(Row.Parse(cols.Select(x => (x.Column, row[x.Index]))));
        }

        // Events are created before the format is added, so the format is registered only if at
        // least one distance came out of the rows.
        AddEvents();

        if (_progressionFormat.Distances.Any())
        {
            Competition.Formats.Add(_progressionFormat);
        }

        ConfigureDivisions();

        Competition.RenumberEvents();
        Competition.RenumberRaces();
    }

    private void ConfigureDivisions()
    {
        // Each division takes its rules from its first distance; First throws if a division has no
        // distances.
        foreach (var div in Competition.Formats.OfType<ProgressionFormat>().SelectMany(x => x.Divisions).Distinct())
        {
            div.Rules.OverrideValue = div.Distances.First().Rules;
        }
    }

    public void GenerateRounds()
    {
        // This query is lazy and is re-evaluated by each loop below, so it reflects round numbers
        // as they are assigned.
        var rows = Rows.Where(x => x.FinalsDistance.QualificationTable.Value != null);

        foreach (var distance in rows.Select(x => x.FinalsDistance).Distinct())
        {
            distance.GenerateRounds();
        }

        foreach (var row in rows)
        {
            // A round numbered 0 is still unclaimed, so two events of the same round type in one
            // distance take two different rounds, in row order.
            var round = row.FinalsDistance.Rounds.FirstOrDefault(x =>
                x.Number == 0 && x.Type == row.Round &&
                ReferenceEquals(x.Distance, row.FinalsDistance));

            if (round == null)
            {
                throw new Exception(
                    $"Event #{row.Number} is not consistent with the specified qualification table for the other rounds in the distance");
            }

            round.Number = row.Number;
        }

        // A round still at 0 means the qualification table produced a round no event row claimed;
        // the error names the first event of that distance.
        if (rows.Select(x => x.FinalsDistance).Distinct().SelectMany(x => x.Rounds)
            .Any(x => x.Number == 0))
        {
            var unSpecifiedRound = rows.Select(x => x.FinalsDistance).Distinct().SelectMany(x => x.Rounds)
                .First(x => x.Number == 0);
            throw new Exception(
                $"Event #{rows.First(x => ReferenceEquals(x.FinalsDistance, unSpecifiedRound.Distance)).Number} is not consistent with the specified qualification table for the other rounds in the distance");
        }
    }

    /// <summary>
    /// Extra header spellings accepted by IdentifyColumns for these columns.
    /// </summary>
    private static List<(string, EventColumn)> EventColumnAliases = new()
    {
        ("Sex", EventColumn.Gender),
        ("#", EventColumn.Number),
        ("Qualification Table", EventColumn.QualificationTable),
        ("QT", EventColumn.QualificationTable)
    };

    private static Dictionary<string, RacingFormat> _racingFormatAliases =
        new()
        {
            {"All Finals", RacingFormat.AllFinals},
        };

    private void AddEvents()
    {
        foreach (var row in Rows)
        {
            CreateEvent(row);
        }
    }

    private void CreateEvent(Row row)
    {
        var f = _progressionFormat;

        // Divisions are matched by both name and gender. When there is no match, a new Division is
        // added to the competition and wrapped in a new ProgressionDivision.
        var pdiv = f.Divisions
            .OfType<ProgressionDivision>()
            .FirstOrDefault(x => x.Division.Name == row.Division && x.Division.Gender == row.Gender);

        if (pdiv == null)
        {
            var div = new Division(f.Competition, row.Division) {Gender = row.Gender};
            Competition.Divisions.Add(div);
            pdiv = new ProgressionDivision(f, div);
            f.Divisions.Add(pdiv);
        }

        // The rules preset is looked up by the row's rules name together with its qualification
        // table name.
        var rules = Competition.Presets.Rules[
            row.Rules,
            row.QualificationTable
        ];

        if (row.Format == RacingFormat.Knockout &&
            !string.Equals(row.QualificationTable, "Knockout", StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Knockout format must specify the 'Knockout' qualification tables");
        }

        if (row.IsSuperFinal &&
            !string.Equals(row.QualificationTable, "Super Final", StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Super final rounds must specify the 'Super final' qualification tables");
        }

        // The table must match both the name and the On The Line text. For example, a table with 8
        // skaters in a final and at most 10 on the line matches "8-10".
        var qual = f.QualificationTables.FirstOrDefault(x =>
            x.Name == row.QualificationTable && FormatSkatersOnLine(x) == row.SkatersOnLine);

        if (qual == null)
        {
            throw new Exception(
                $"Qualification Table '{row.QualificationTable}' for '{row.SkatersOnLine}' skaters is not configured in the settings file");
        }

        // Rows are processed in order, so this only sees distances of earlier rows that are
        // Finals. A later event at the same meters is kept out of a distance that already has its
        // final. For example, with 500 heat, 500 final, 500 heat, the third row starts a new
        // distance.
        var qualifyingDistances = Rows
            .Where(x => x.FinalsDistance != null && x.Round == Formats.Progression.Round.Final)
            .Select(x => x.FinalsDistance)
            .Distinct();

        var pdist = pdiv.Distances.Except(qualifyingDistances).FirstOrDefault(x => x.Meters == row.Distance);

        // A new distance takes this row's rules and qualification table as overrides. Later rows
        // that join it must name the same table.
        if (pdist == null)
        {
            pdiv.Distances.Add(pdist = new ProgressionDistance(pdiv, row.Distance));
            pdist.Rules.OverrideValue = rules;
            pdist.QualificationTable.OverrideValue = qual;
        }
        else if (!ReferenceEquals(pdist.QualificationTable.Value, qual))
        {
            // A later row joining an existing distance must name the same table instance its first
            // row set.
            throw new Exception($"Event #{row.Number} cannot specify a different qualification table for the distance.");
        }

        row.FinalsDistance = pdist;
    }

    /// <summary>
    /// Builds the "SkatersInAFinal-MaxSkatersOnLine" text that rows give in their On The Line
    /// column.
    /// </summary>
    private string FormatSkatersOnLine(QualificationTable qt)
    {
        return $"{qt.SkatersInAFinal}-{qt.MaxSkatersOnLine}";
    }
}
