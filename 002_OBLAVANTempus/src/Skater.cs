/*
 * Holds one competitor's entry in a competition: registration flags, names, birth date, seed
 * times, affiliations and equipment, with several values derived when read. Display name,
 * abbreviated name and age fall back to computed values unless an explicit override has been set.
 * The racing number and the club are not stored fields but views over the EquipmentAssignments and
 * Affiliations lists, so reading and writing them edits those lists. SerializeTo and Deserialize
 * handle the same keys, with seed times split into parallel key and value arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{

    public class Skater : ISerializable
    {

        public Competition Competition { get; private set; }

        public Division ScoringDivision { get; set; }

        public Division RacingDivision { get; set; }

        public bool IsScratched { get; set; }

        public bool IsRegistrationPaid { get; set; }

        public bool IsEquipmentInspected { get; set; }

        public string Comments { get; set; }

        public TimeSpan? GeneralSeedTime { get; set; }

        public string Affiliation { get; set; }

        /// <summary>
        /// Null means no override; DisplayName then joins FirstName and LastName with a space, so a
        /// null part leaves a leading or trailing space.
        /// </summary>
        private string _displayName;
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string DisplayName
        {
            get { return _displayName ?? FirstName + " " + LastName; }
            set { _displayName = value; }
        }

        private string _abbreviatedName;
        public string AbbreviatedName
        {
            // Without an override this is the first initial, a period and the last name, e.g.
            // "Sam" and "Reed" give "S. Reed"; a null or empty first name gives LastName alone.
            get { return _abbreviatedName ?? (!string.IsNullOrEmpty(FirstName) ? $"{FirstName[0]}. {LastName}" : LastName); }
            set { _abbreviatedName = value; }
        }

        public string Coach { get; set; }

        public Gender Gender { get; set; }

        public DateTime? DateOfBirth { get; set; }

        /// <summary>
        /// Age as of the machine's local time from DateTime.Now, not Env.Clock, with no year-start
        /// shift.
        /// </summary>
        public int? BirthAge =>
            GetSkaterAge(DateTime.Now);

        public Organization Club
        {
            get
            {
                // The first affiliation whose organization is a club, or null when there is none.
                return Affiliations.FirstOrDefault(x => x.Organization.Type == OrganizationType.Club)?.Organization;
            }
            set
            {
                // Club-type entries are passed to Remove before anything is added, so the setter
                // swaps the club; assigning null adds nothing, and a new entry carries no ID.
                Affiliations.Remove(x => x.Organization.Type == OrganizationType.Club);
                if (value != null) Affiliations.Add(new SkaterAffiliation(this, value, null));
            }
        }

        public string Country { get; set; }

        public bool IsOBLAVANMembershipValid { get; set; }

        public bool IsClubMembershipValid { get; set; }

        public string EMailAddress { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// Racing needs a helmet assignment and no scratch; HasNumber only checks that a helmet
        /// exists, not that its ID parses.
        /// </summary>
        public bool CanRace => HasNumber && !IsScratched;

        private int? _skaterAge;
        public int? SkaterAge
        {
            // An explicit value wins, otherwise the age on the competition start date, otherwise
            // BirthAge; the inner BirthAge fallback only applies when GetSkaterAge returns null,
            // which happens only without a DateOfBirth.
            get { return _skaterAge ?? (Competition.CompetitionStartDate.HasValue ? GetSkaterAge(Competition.CompetitionStartDate) ?? BirthAge : BirthAge); }
            set { _skaterAge = value; }
        }

        /// <summary>
        /// Counts whole years from DateOfBirth to the reference date, which defaults to
        /// Env.Clock.Time. For a skater born 15 June and asked on 1 March fourteen years later, the
        /// year difference is 14, minus 1 because that year's birthday is still ahead, giving 13.
        /// </summary>
        public int? GetSkaterAge(DateTime? asOf = null, DateTime? yearStart = null)
        {
            if (DateOfBirth == null) return null;
            var now = asOf ?? Env.Clock.Time;
            // A yearStart moves the reference date back by the days from 1 January to yearStart,
            // so age is measured as if the year began then; 1 September in a non-leap year gives
            // 243 days.
            var offset = yearStart != null ? yearStart.Value - new DateTime(yearStart.Value.Year, 1, 1) : TimeSpan.Zero;
            var date = now - offset;
            return date.Year - DateOfBirth.Value.Year - (date < DateOfBirth.Value.AddYears(date.Year - DateOfBirth.Value.Year) ? 1 : 0);
        }

        /// <summary>
        /// The number is the helmet assignment's ID read as an integer; a helmet with a non-numeric
        /// ID reads as null even though HasNumber is true.
        /// </summary>
        public int? Number 
        {
            get
            {
                var helmet = EquipmentAssignments.FirstOrDefault(x => x.Type == EquipmentType.Helmet);
                if (helmet == null) return null;

                if (!int.TryParse(helmet.ID, out var n)) return null;

                return n;
            }
            set
            {
                // Null removes the helmet assignment; otherwise an existing helmet's ID is
                // overwritten or a new helmet with Assigned status is added.
                if (!value.HasValue)
                {
                    EquipmentAssignments.Remove(x => x.Type == EquipmentType.Helmet);
                    return;
                }

                var helmet = EquipmentAssignments.FirstOrDefault(x => x.Type == EquipmentType.Helmet);
                if (helmet == null)
                {
                    EquipmentAssignments.Add(new EquipmentAssignment(this, EquipmentType.Helmet, value.ToString(), EquipmentStatus.Assigned));
                    return;
                }
                helmet.ID = value.ToString();
            }
        }

        public bool HasNumber => EquipmentAssignments.Any(x => x.Type == EquipmentType.Helmet);

        public SkaterAffiliation DisplayAffiliation { get; set; }

        public List<SkaterAffiliation> Affiliations { get; private set; } = new List<SkaterAffiliation>();

        public List<string> Tags { get; private set; } = new List<string>();

        public Dictionary<int, TimeSpan> SeedTimes { get; set; } = new Dictionary<int, TimeSpan>();

        public Dictionary<int, decimal> Points { get; private set; } = new Dictionary<int, decimal>();

        public List<EquipmentAssignment> EquipmentAssignments { get; private set; } = new List<EquipmentAssignment>();

        public Skater(Competition competition)
        {
            // A competition is required because SkaterAge reads its start date.
            Competition = competition ?? throw new ArgumentNullException(nameof(competition));
        }

        /// <summary>
        /// Returns the <see cref="Skater"/>s number and name as a string.
        /// </summary>
        public override string ToString() => HasNumber ? $"#{Number}: {DisplayName}" : DisplayName;

        #region Serialization

        /// <summary>
        /// Keys are written by name and Deserialize must read the same names. Tags go out as an
        /// array, and seed times as two arrays taken from the dictionary's Keys and Values, which
        /// enumerate in matching order, so index i pairs up again on read.
        /// </summary>
        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(Competition), Competition);
            json.Write(nameof(ScoringDivision), ScoringDivision);
            json.Write(nameof(RacingDivision), RacingDivision);
            json.Write(nameof(IsRegistrationPaid), IsRegistrationPaid);
            json.Write(nameof(IsEquipmentInspected), IsEquipmentInspected);
            json.Write(nameof(IsScratched), IsScratched);
            json.Write(nameof(Comments), Comments);
            json.Write(nameof(GeneralSeedTime), GeneralSeedTime);
            json.Write(nameof(DisplayAffiliation), DisplayAffiliation);
            json.Write(nameof(EquipmentAssignments), EquipmentAssignments);
            json.Write(nameof(Affiliation), Affiliation);
            json.Write(nameof(_displayName), _displayName);
            json.Write(nameof(FirstName), FirstName);
            json.Write(nameof(LastName), LastName);
            json.Write(nameof(Coach), Coach);
            json.Write(nameof(Country), Country);
            json.Write(nameof(Gender), Gender);
            json.Write(nameof(DateOfBirth), DateOfBirth);
            json.Write(nameof(Affiliations), Affiliations);
            json.Write(nameof(Tags), Tags.ToArray());
            json.Write("SeedTimesKeys", SeedTimes.Keys.ToArray());
            json.Write("SeedTimesValues", SeedTimes.Values.ToArray());
            json.Write(nameof(IsOBLAVANMembershipValid), IsOBLAVANMembershipValid);
            json.Write(nameof(IsClubMembershipValid), IsClubMembershipValid);
            json.Write(nameof(EMailAddress), EMailAddress);
            json.Write(nameof(PhoneNumber), PhoneNumber);
        }

        /// <summary>
        /// Replaces every serialized field, Competition and the lists included, with what the
        /// reader returns; Affiliations and EquipmentAssignments are assigned as read, while Tags
        /// and SeedTimes fall back to empty collections when absent.
        /// </summary>
        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Competition = json.Read<Competition>(nameof(Competition));
            ScoringDivision = json.Read<Division>(nameof(ScoringDivision));
            RacingDivision = json.Read<Division>(nameof(RacingDivision));
            IsRegistrationPaid = json.Read<bool>(nameof(IsRegistrationPaid));
            IsEquipmentInspected = json.Read<bool>(nameof(IsEquipmentInspected));
            IsScratched = json.Read<bool>(nameof(IsScratched));
            Comments = json.Read<string>(nameof(Comments));
            GeneralSeedTime = json.Read<TimeSpan?>(nameof(GeneralSeedTime));
            DisplayAffiliation = json.Read<SkaterAffiliation>(nameof(DisplayAffiliation));
            EquipmentAssignments = json.Read<List<EquipmentAssignment>>(nameof(EquipmentAssignments));
            Affiliation = json.Read<string>(nameof(Affiliation));
            _displayName = json.Read<string>(nameof(_displayName));
            FirstName = json.Read<string>(nameof(FirstName));
            LastName = json.Read<string>(nameof(LastName));
            Coach = json.Read<string>(nameof(Coach));
            Country = json.Read<string>(nameof(Country));
            Gender = json.Read<Gender>(nameof(Gender));
            DateOfBirth = json.Read<DateTime?>(nameof(DateOfBirth));
            Tags = json.Read<string[]>(nameof(Tags))?.ToList() ?? new List<string>();
            Affiliations = json.Read<List<SkaterAffiliation>>(nameof(Affiliations));

            // The arrays are zipped by index: if either is missing the dictionary is empty,
            // duplicate keys make ToDictionary throw, and a values array shorter than keys throws
            // on indexing.
            var keys = json.Read<int[]>("SeedTimesKeys");
            var values = json.Read<TimeSpan[]>("SeedTimesValues");
            if (values == null || keys == null)
                SeedTimes = new Dictionary<int, TimeSpan>();
            else
                SeedTimes = Enumerable.Range(0, keys.Length).ToDictionary(x => keys[x], x => values[x]);

            IsOBLAVANMembershipValid = json.Read<bool>(nameof(IsOBLAVANMembershipValid));
            IsClubMembershipValid = json.Read<bool>(nameof(IsClubMembershipValid));
            EMailAddress = json.Read<string>(nameof(EMailAddress));
            PhoneNumber = json.Read<string>(nameof(PhoneNumber));
        }
        #endregion
    }

}
