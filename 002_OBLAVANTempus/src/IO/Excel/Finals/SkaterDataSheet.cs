/*
 * Loads skaters from one spreadsheet sheet into a Competition. Parse finds the header columns,
 * reads every data row with each cell trimmed, and hands the non-blank cells to ParseSkater.
 * ParseSkater copies them into a SkaterRow, and seed columns are paired into numbered slots by
 * their position. The SkaterRow parses and validates its text and builds a Skater with
 * affiliations, divisions, tags and seed times. Once every row is added to Competition.Skaters,
 * the distinct seed distances found across those skaters are added to Competition.SeedTimes.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using Spin.Pillars;
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.FinishLynx;
using Attempt = System.Attempt;

namespace OBLAVAN.Tempus.IO.Excel.Finals
{
    public class SkaterDataSheet : ExcelDataSheet<SkaterColumn, Skater>
    {
        /// <summary>
        /// Holds the raw trimmed text of one sheet row. Text fields stay null when their cell was
        /// blank, and ToSkater treats null as "not given".
        /// </summary>
        private class SkaterRow
        {
            public int RowNumber { get; }

            public string SkaterNumber { get; set; }
            public string Gender { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string DisplayName { get; set; }
            public string Affiliation { get; set; }
            public string Club { get; set; }
            public string Team { get; set; }
            public string Tags { get; set; }
            public string RacingDivision { get; set; }
            public string ScoringDivision { get; set; }
            public string BirthDate { get; set; }
            public string GlobalSeed { get; set; }
            public string Coach { get; set; }
            public string OBLAVANMemberNumber { get; set; }

            /// <summary>
            /// MinValue marks "not parsed yet". ToSkater copies the date of birth and the general
            /// seed only when these fields no longer hold MinValue.
            /// </summary>
            private DateTime _dateOfBirth = DateTime.MinValue;
            private TimeSpan _globalSeed = TimeSpan.MinValue;
            /// <summary>
            /// Ten distance/time pairs per row. A sheet with more seed pairs gives a slot index of
            /// 10 or higher, and indexing SeedTimes then throws IndexOutOfRangeException.
            /// </summary>
            public const int MAX_SEED_TIMES = 10;

            private Gender _gender;
            /// <summary>
            /// The slots are created up front so ParseSkater can assign Distance or Time to any
            /// slot without checking for null.
            /// </summary>
            public SeedTime[] SeedTimes { get; } = Enumerable
                .Range(0, MAX_SEED_TIMES)
                .Select(x => new SeedTime())
                .ToArray();

            public class SeedTime
            {
                public string Distance { get; set; }
                public string Time { get; set; }

                private int _parsedDistance = 0;
                private TimeSpan _parsedTime = TimeSpan.Zero;

                public int ParsedDistance => _parsedDistance;
                public TimeSpan ParsedTime => _parsedTime;

                /// <summary>
                /// ParseSkater never stores whitespace, so a slot is blank only when neither of its
                /// cells had text.
                /// </summary>
                public bool IsBlank => Distance == null && Time == null;

                public bool TryParse(int row, out Attempt attempt) => (bool)(attempt = TryParse(row));
                /// <summary>
                /// A pair must have both parts or neither. The distance must parse as an int, for
                /// example "500", and the time must pass Parsing.TryParseExcelTime. The first
                /// failing check is the one returned.
                /// </summary>
                public Attempt TryParse(int row)
                {
                    var errPrefix = $"Error on row {row}: ";
                    if (IsBlank)
                    {
                        return Attempt.Successful;
                    }

                    if (Distance == null && Time != null)
                    {
                        return new Attempt(errPrefix + $"Time {Time} has no distance");
                    }

                    if (Time == null && Distance != null)
                    {
                        return new Attempt(errPrefix + $"Distance {Distance} has no time");
                    }

                    if (!int.TryParse(Distance, out _parsedDistance))
                    {
                        return new Attempt($"{Distance} is not a valid distance");
                    }

                    if (!Parsing.TryParseExcelTime(Time).Succeeded(ref _parsedTime))
                    {
                        return new Attempt($"{Time} is not a valid time");
                    }

                    return Attempt.Successful;
                }

                public override string ToString() => Distance + ":" + Time;
            }

            public SkaterRow(int rowNumber)
            {
                RowNumber = rowNumber;
            }

            /// <summary>
            /// Parsing has to run first because it fills _gender, _dateOfBirth, _globalSeed and
            /// each slot's parsed distance and time, which are all read below.
            /// </summary>
            public Skater ToSkater(Competition competition)
            {
                TryParse().Assert();
                TryValidate().Assert();

                var skater = new Skater(competition);
                // The skater number becomes the helmet assignment, so TryValidate insists on it.
                skater.EquipmentAssignments.Add(new EquipmentAssignment(skater, EquipmentType.Helmet, SkaterNumber, EquipmentStatus.Assigned));
                skater.Gender = _gender;
                skater.FirstName = FirstName;
                skater.LastName = LastName;
                skater.DisplayName = DisplayName;
                skater.Coach = Coach;

                if (Affiliation != null)
                {
                    // The return value is ignored here, so the organization's type stays as it was
                    // whether it was found or created.
                    competition.Presets.Organizations.FindOrCreate(Affiliation, out var org);
                    skater.Affiliations.Add(new SkaterAffiliation(skater, org));

                    skater.Affiliation = Affiliation;
                }

                if (Club != null)
                {
                    // Type is set only when FindOrCreate returns false, so an organization that
                    // already exists keeps its type.
                    if (!competition.Presets.Organizations.FindOrCreate(Club, out var club))
                    {
                        club.Type = OrganizationType.Club;
                    }
                    skater.Affiliations.Add(new SkaterAffiliation(skater, club));
                }

                if (Team != null)
                {
                    if (!competition.Presets.Organizations.FindOrCreate(Team, out var team))
                    {
                        team.Type = OrganizationType.Training;
                    }
                    skater.Affiliations.Add(new SkaterAffiliation(skater, team));
                }

                // A value of "A, ,B" yields the tags A and B, because each piece is trimmed and
                // empty pieces are dropped.
                if (Tags != null)
                {
                    skater.Tags.AddRange(Tags.Split(',')
                        .Select(x => x.Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                    );
                }

                if (OBLAVANMemberNumber != null)
                {
                    skater.Affiliations.Add(new SkaterAffiliation(skater, competition.Presets.Organizations.USSpeedskating, OBLAVANMemberNumber));
                }

                if (RacingDivision != null)
                {
                    // Divisions are looked up by name together with _gender. When no Gender cell
                    // was given, _gender keeps the default value of its enum.
                    competition.Divisions.FindOrCreate(RacingDivision, _gender, out var division);
                    skater.RacingDivision = division;
                }

                if (ScoringDivision != null)
                {
                    competition.Divisions.FindOrCreate(ScoringDivision, _gender, out var division);
                    skater.ScoringDivision = division;
                }

                if (BirthDate != null && _dateOfBirth != DateTime.MinValue)
                {
                    skater.DateOfBirth = _dateOfBirth;
                }

                if (GlobalSeed != null && _globalSeed != TimeSpan.MinValue)
                {
                    skater.GeneralSeedTime = _globalSeed;
                }

                // Keys are distances. Two non-blank slots with the same distance in one row, for
                // example two 500s, make ToDictionary throw ArgumentException.
                skater.SeedTimes = SeedTimes
                    .Where(x => !x.IsBlank)
                    .ToDictionary(x => x.ParsedDistance, x => x.ParsedTime);

                return skater;
            }

            /// <summary>
            /// Runs the parse again before the one required-field check, so this method also
            /// reports format errors.
            /// </summary>
            private Attempt TryValidate()
            {
                var err = $"Error on row {RowNumber}: ";

                if (!TryParse(out var tryParse))
                {
                    return tryParse;
                }

                if (SkaterNumber == null)
                {
                    return new Attempt($"{err}Skater Number is required");
                }

                return Attempt.Successful;
            }

            private bool TryParse(out Attempt attempt) => (bool)(attempt = TryParse());

            /// <summary>
            /// Checks run in the order gender, birth date, general seed, then each seed slot. The
            /// first error is returned with the row number in front.
            /// </summary>
            private Attempt TryParse()
            {
                var err = $"Error on row {RowNumber}: ";

                if (Gender != null && !Parsing.TryParseGender(Gender, out _gender))
                {
                    return new Attempt(err + $"Gender '{Gender}' in invalid");
                }

                if (BirthDate != null && !TryParseDate(BirthDate).Succeeded(ref _dateOfBirth))
                {
                    return new Attempt(err + $"'{BirthDate}' is not a valid date for Date of Birth");
                }

                if (GlobalSeed != null && !Parsing.TryParseExcelTime(GlobalSeed).Succeeded(ref _globalSeed))
                {
                    return new Attempt(err + $"'{GlobalSeed}' is not a valid time the General Seed");
                }

                foreach (var time in SeedTimes)
                {
                    if (!time.TryParse(RowNumber, out var parseTimeAttempt))
                    {
                        return new Attempt(err + parseTimeAttempt.Error);
                    }
                }

                return Attempt.Successful;
            }
        }

        private static bool TryParseDate(string date, Attempt attempt) { attempt = TryParseDate(date); return (bool)attempt; }
        private static Attempt<DateTime> TryParseDate(string date)
        {
            // A plain number is read as an Excel serial day, for example 45000 becomes
            // FromOADate(45000) and 45000.5 noon that day; any other text goes to DateTime.TryParse.
            if (double.TryParse(date, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var daysSinceStart))
            {
                // DateTime.FromOADate throws ArgumentException for serial values outside the range
                // it accepts.
                return DateTime.FromOADate(daysSinceStart);
            }

            // Text that is not a plain number, including a signed value or one with a thousands
            // separator, is parsed here using the current culture.
            if (DateTime.TryParse(date, out var notExcelDate))
            {
                return notExcelDate;
            }

            return new Attempt<DateTime>(false);
        }

        /// <summary>
        /// Maps other header spellings to columns, for example "DOB" or "Date of Birth" to
        /// BirthDate and "#" to SkaterNumber.
        /// </summary>
        protected override List<(string, SkaterColumn)> ColumnAliases => SkaterColumnAliases;
        private static List<(string, SkaterColumn)> SkaterColumnAliases = new List<(string, SkaterColumn)>()
        {
            ("Sex",             SkaterColumn.Gender),
            ("Time",            SkaterColumn.SeedTime),
            ("Distance",        SkaterColumn.SeedDistance),
            ("Coach Name",      SkaterColumn.Coach),
            ("OBLAVAN Member No.",  SkaterColumn.OBLAVANMemberNumber),
            ("Racing",          SkaterColumn.RacingDivision),
            ("Scoring",         SkaterColumn.ScoringDivision),
            ("Date of Birth",   SkaterColumn.BirthDate),
            ("DOB",             SkaterColumn.BirthDate),
            ("BirthDate",       SkaterColumn.BirthDate),
            ("Status",          SkaterColumn.Tags),
            ("General",         SkaterColumn.GlobalSeed),
            ("General Seed",    SkaterColumn.GlobalSeed),
            ("Global",          SkaterColumn.GlobalSeed),
            ("Global Seed",     SkaterColumn.GlobalSeed),
            ("OBLAVAN ID",          SkaterColumn.OBLAVANMemberNumber),
            ("Skater No.",      SkaterColumn.SkaterNumber),
            ("Skater #",        SkaterColumn.SkaterNumber),
            ("#",               SkaterColumn.SkaterNumber)
        };

        public SkaterDataSheet(Competition competition, Workbook workbook, SheetData data)
        : base(competition, workbook, data)
        {

        }

        public override void Parse()
        {
            // Item1 is the sheet column index and Item2 the column kind. The index is used both to
            // pick the cell from each row and to size the table read.
            var columnsArray = IdentifyColumns(0, 1).ToList();
            var columns = columnsArray.ToDictionary(
                x => x.Item1,
                x => x.Item2
            );

            // First and Last throw InvalidOperationException when the sheet has no seed distance
            // column or no seed time column.
            var firstSeed = columnsArray.First(x => x.Item2 == SkaterColumn.SeedDistance).Item1;
            var lastSeed = columnsArray.Last(x => x.Item2 == SkaterColumn.SeedTime).Item1;

            // Seed columns must run distance, time, distance, time and so on. The last time column
            // therefore has to sit to the right of the first distance column.
            if (lastSeed <= firstSeed)
            {
                throw new Exception("Seed time / distance columns are out of order");
            }

            // Row numbers in error messages count data rows starting at 1.
            var rowNumber = 1;
            // Null cells stay null through the trim, and ParseSkater skips them.
            foreach (var row in Workbook.ReadTable(Sheet, 
                columnsArray.Max(x => x.Item1) + 1, 0, 2)
                    .Select(x => x.Select(y => y?.Trim()).ToList())
            )
            {
                // Each row is turned into a Skater straight away. An error in any row stops Parse,
                // and the skaters from earlier rows are already added.
                Competition.Skaters.Add(ParseSkater(
                    rowNumber++,
                    columnsArray.Select(x =>
                    (
                        x.Item2,
                        ParseIndex(x.Item1, firstSeed, lastSeed),
                        row[x.Item1]
                    ))
                ));
            }

            Competition.SeedTimes.AddRange(
                Competition.Skaters.SelectMany(x => x.SeedTimes.Keys)
                .Distinct()
            );
        }

        /// <summary>
        /// Pairs columns into slots. With firstSeed 10, columns 10 and 11 give slot 0 and columns
        /// 12 and 13 give slot 1. Columns outside the seed range give 0, and only seed columns use
        /// the slot.
        /// </summary>
        private static int ParseIndex(int index, int firstSeed, int lastIndex)
        {
            if (index >= firstSeed && index <= lastIndex)
            {
                return ((index - firstSeed) / 2);
            }

            return 0;
        }

        private Skater ParseSkater(int rowNumber, IEnumerable<(SkaterColumn column, int parsedIndex, string item)> data)
        {
            var row = new SkaterRow(rowNumber);
            foreach (var (column, i, item) in data)
            {
                // Blank cells leave their field null, and a later non-blank cell of the same kind
                // overwrites an earlier one. This means the rightmost of two BirthDate alias
                // columns wins.
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }

                switch (column)
                {
                    case SkaterColumn.SkaterNumber:       row.SkaterNumber = item;      break;
                    case SkaterColumn.Gender:             row.Gender = item;            break;
                    case SkaterColumn.FirstName:          row.FirstName = item;         break;
                    case SkaterColumn.LastName:           row.LastName = item;          break;
                    case SkaterColumn.DisplayName:        row.DisplayName = item;       break;
                    case SkaterColumn.Coach:              row.Coach = item;             break;

                    case SkaterColumn.Affiliation:        row.Affiliation = item;       break;
                    case SkaterColumn.Club:               row.Club = item;              break;
                    case SkaterColumn.Team:               row.Team = item;              break;
                    case SkaterColumn.Tags:               row.Tags = item;              break;
                    case SkaterColumn.OBLAVANMemberNumber:    row.OBLAVANMemberNumber = item;   break;

                    case SkaterColumn.RacingDivision:     row.RacingDivision = item;    break;
                    case SkaterColumn.ScoringDivision:    row.ScoringDivision = item;   break;
                    case SkaterColumn.BirthDate:          row.BirthDate = item;         break;
                    case SkaterColumn.GlobalSeed:         row.GlobalSeed = item;        break;

                    case SkaterColumn.SeedDistance:       row.SeedTimes[i].Distance = item;   break;
                    case SkaterColumn.SeedTime:           row.SeedTimes[i].Time = item;   break;
                    // Any column kind without a case here throws for every row it appears in, even
                    // before the row is parsed.
                    default:                              throw new NotImplementedException(column.ToString());
                }
            }

            return row.ToSkater(Competition);
        }
    }
}
