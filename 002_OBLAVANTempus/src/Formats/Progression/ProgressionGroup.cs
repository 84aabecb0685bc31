using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Formats.Progression;
using static OBLAVAN.Tempus.MeetExtensions;
using Spin.FlexTest;
using OBLAVAN.Tempus.Formats.Progression.Tables;

namespace OBLAVAN.Tempus.Formats.Progression
{

    /// <summary>
    /// Represent a Racing Round (qualifying round or subsequent round)
    /// </summary>
    public class ProgressionGroup : ISerializable
    {
        #region private and internal
        private List<ProgressionRace> _races;

        #endregion

        #region Statics

        /// <summary>
        /// Format one group as: [round name] letter
        /// or group of ordered groups as round name [letters separated by commas and and]
        /// </summary>
        /// <param name="groups"></param>
        /// <returns></returns>
        public static string ToString(IEnumerable<ProgressionGroup> groups)
        {
            var groupsAsList = groups.ToList();
            if (!groupsAsList.Any())
                return string.Empty;
            // When all groups share a round type they are named together; otherwise each type is
            // formatted separately and joined.
            if (groupsAsList.Select(x => x.Round.Type).Distinct().Count() == 1)
            {
                if (groupsAsList.Count == 1)
                    return $"the {groupsAsList.First().Letter} {groupsAsList.First().Round.Type}";
                else
                    return RoundExtensions.ToPlural(groupsAsList.First().Round.Type) + " " + groupsAsList.Select(x => x.Letter).Join(", ", " and ");
            }
            else
                return groupsAsList.GroupBy(x => x.Round.Type)
                    .Select(x => ToString(x))
                    .Join(", ", " and ");
        }

        #endregion

        #region Members

        /// <summary>
        /// The round this group belongs to
        /// </summary>
        public ProgressionRound Round { get; set; }

        /// <summary>
        /// The identifer of the group, A, B, ...
        /// </summary>
        public char Letter { get; set; }

        /// <summary>
        /// How many skaters will advance
        /// </summary>
        public int? DirectQualifiers { get; set; }

        /// <summary>
        /// How many extra skaters will advance
        /// This is the next fastest skater
        /// </summary>
        public int? ExtraQualifiers { get; set; }

        /// <summary>
        /// How many (lowest ranked) skaters will NOT advance
        /// </summary>
        public int? SkipSkaters { get; set; }

        /// <summary>
        /// The list of all scored and rostered results in this group
        /// </summary>
        public IEnumerable<RaceResult> Results => Races.SelectMany(x => x.Results);

        /// <summary>
        /// The paced races in this group
        /// </summary>
        public List<ProgressionRace> Races => _races;

        /// <summary>
        /// The qualifier requirements, formatted as xxx+(xxx)-xxx
        /// </summary>
        public string QualifierText
        {
            get
            {
                if (!DirectQualifiers.HasValue)
                    return null;
                var value = DirectQualifiers.ToString();
                // Null or zero extra qualifiers and skip counts are left out of the text.
                if (ExtraQualifiers > 0)
                    value += $"+({ExtraQualifiers})";
                if (SkipSkaters > 0)
                    value += $"-{SkipSkaters}";
                return value;
            }
        }

        /// <summary>
        /// Returns TRUE if all racers in the round are grouped into this one group
        /// Returns FALSE if the round, like the Qualifying rounds, is grouped into multiple groups (A, B. C...)
        /// </summary>
        public bool IsOnlyGroupInRound => Round.Groups.Count == 1;

        /// <summary>
        /// The name of the group
        /// </summary>
        public string Name
        {
            get
            {
                if (!IsOnlyGroupInRound)
                {
                    return $"{Round.Distance.Division.Division.PossessiveName} {Round.Distance.Meters} {Letter} {RoundExtensions.ToFormattedString(Round.Type)}";
                }
                else
                {
                    return $"{Round.Distance.Division.Division.PossessiveName} {Round.Distance.Meters} {RoundExtensions.ToFormattedString(Round.Type)}";
                }
            }
        }

        public string ShorthandName => $"{Letter}-{RoundExtensions.ToShorthand(Round.Type)}";

        /// <summary>
        /// Whether the group has raced (excluding scratches or extra touchdowns)
        /// </summary>
        public bool IsRaced => Races.Where(x => !x.IsScratched).All(x => x.IsRaced);

        /// <summary>
        /// Whether the group has had its qualifiers computed
        /// </summary>
        public bool IsScored => (ExtraQualifiers.HasValue == false || Results.Count(x => x.IsExtraQualifier) == ExtraQualifiers.Value) && Races.All(x => x.IsScored);

        /// <summary>
        /// Whether the race has been seeded with skaters
        /// </summary>
        public bool IsSeeded => Skaters.Any();

        /// <summary>
        /// Whether the qulifying round advances skaters
        /// </summary>
        public bool HasQualifiers => DirectQualifiers.GetValueOrDefault() > 0;

        /// <summary>
        /// The number of skaters skating in this group
        /// </summary>
        public int NumberOfSkaters => Races.Sum(x => x.NumberOfSkaters);

        /// <summary>
        /// The number of skaters that will advance from this group to the next group(s)
        /// </summary>
        public int NumberOfSkatersQualifying => (DirectQualifiers.GetValueOrDefault() * Races.Count) + ExtraQualifiers.GetValueOrDefault();

        /// <summary>
        /// The next group(s) in this round
        /// </summary>
        public List<ProgressionGroup> Next { get; set; }

        /// <summary>
        /// The previous round/group
        /// </summary>
        public ProgressionGroup Previous { get; set; }

        /// <summary>
        /// Returns a descriptive message indicating the configuration problem of this qualifying round or null if valid
        /// </summary>
        public string ValidationError
        {
            get
            {
                if (Round.Distance.Division == null)
                    return null;
                if (Round.Distance.IsElimination)
                    return null;
                // A first round may only hold group A.
                if (Round.IsFirstInDistance == true && Letter > 'A')
                    return $"Qualifying round can only have one racing group";
                if (!Round.IsLast && !DirectQualifiers.HasValue)
                    return "No Direct Qualifiers specified";
                if (_races.Count == 0)
                    return "Group has no races configured";
                // The first round must be configured for exactly the division's skater count,
                // scratched or not.
                if (Round.IsFirstInDistance && NumberOfSkaters != Round.Distance.Division.Division.Skaters.Count())
                    return $"'{Round.Distance.Division}' division has {Round.Distance.Division.Division.Skaters.Count()} skaters, however qualifying races are configured for {NumberOfSkaters} skaters";
                // Skaters in this group must match the total configured in the following groups.
                if (Next != null && Next.Any() && NumberOfSkaters != Next.Sum(x => x.NumberOfSkaters))
                {
                    if (Next.Count() == 1)
                        return $"The {Letter} {Round.Type} has {NumberOfSkaters} skaters advancing to the {Next.First().Letter} {Next.First().Round.Type}, but that round has {Next.Sum(x => x.NumberOfSkaters)} skaters specified";
                    return $"The {Letter} {Round.Type} has {NumberOfSkaters} skaters advancing to {Next.First().Round.Type.ToPlural()} {Next.Select(x => x.Letter).Join(", ", ", ")}, but those rounds have {Next.Sum(x => x.NumberOfSkaters)} skaters specified";
                }
                if (Next != null && !Round.IsFirstInDistance && Previous == null)
                    return "Not enough skaters advancing to this round";
                if (Next != null && !Round.IsLast && !Next.Any())
                    return $"There are not enough races configured in the {Round.Type.Next()} round - no subsequent races are available for this round.";
                // Qualifier count must equal the size of the group qualifiers advance to.
                if (Next != null && Next.Any() && NumberOfSkatersQualifying != SkatersQualifyTo.NumberOfSkaters)
                    return $"{NumberOfSkatersQualifying} skaters are advancing to '{SkatersQualifyTo}', but the {SkatersQualifyTo.Letter} {SkatersQualifyTo.Round.Type} has {SkatersQualifyTo.NumberOfSkaters} skaters specified to race";
                return null;
            }
        }

        /// <summary>
        /// Returns TRUE if the round configuration is valid
        /// </summary>
        public bool IsConfigurationValid => ValidationError == null;

        /// <summary>
        /// The skaters that are advancing to the next round
        /// </summary>
        public IEnumerable<Skater> SkatersQualified => Results.Where(x => x.CanProgress && x.IsAdvancing).Select(x => x.Skater);

        /// <summary>
        /// The skaters that are not advancing to the next round and not skipping a round
        /// </summary>
        public IEnumerable<Skater> SkatersNotQualified => Results.Where(x => x.CanProgress && !x.IsAdvancing && !x.IsSkipped).Select(x => x.Skater);

        /// <summary>
        /// The skaters who will skip the next round and advancing to the round after next
        /// </summary>
        public IEnumerable<Skater> SkatersSkippingRound => Results.Where(x => x.CanProgress && x.IsSkipped).Select(x => x.Skater);

        /// <summary>
        /// All skaters in the group - unscored at the time of seeding, and scored at the time of advancing
        /// </summary>
        public IEnumerable<Skater> Skaters => Races.SelectMany(x => x.Skaters);

        /// <summary>
        /// The skaters contestants in the division that have not been seeded into any race in this group
        /// </summary>
        public IEnumerable<Skater> UnassignedSkaters => Round.Distance.Division.Division.Skaters.Except(
            (Previous == null ? Round.Races : Round.Races.Concat(Previous.Next.SelectMany(x => x.Races))).Distinct()
                .SelectMany(x => x.Skaters)
            );

        /// <summary>
        /// The group that qualifying skaters will advance to
        /// </summary>
        public ProgressionGroup SkatersQualifyTo { get; set; }

        /// <summary>
        /// The round(s) that advancing skaters will progress to
        /// </summary>
        public List<ProgressionGroup> SkatersProgressTo { get; set; }

        /// <summary>
        /// The round that skipping skaters will progress to
        /// </summary>
        public ProgressionGroup SkatersSkipTo { get; set; }
        #endregion

        #region Contructor
        /// <summary>
        /// This constructor is used to construct the initial round-robin rounds
        /// </summary>
        /// <param name="round"></param>
        /// <param name="group"></param>
        /// <param name="directQualifiers"></param>
        /// <param name="nextFastestQualifiers"></param>
        /// <param name="nonQualifiers"></param>
        /// <param name="races"></param>
        public ProgressionGroup(ProgressionRound round, char group, int directQualifiers, int nextFastestQualifiers, int nonQualifiers, int races)
        {
            Round = round;
            Letter = group;
            DirectQualifiers = directQualifiers;
            ExtraQualifiers = nextFastestQualifiers;
            SkipSkaters = nonQualifiers;
            _races = Enumerable.Range(0, races).Select(x => new ProgressionRace(this, x + 1)).ToList();
        }

        /// <summary>
        /// This constructor is used to construct rounds loaded from a round sheet
        /// </summary>
        /// <param name="round"></param>
        /// <param name="config"></param>
        public ProgressionGroup(ProgressionRound round, RoundConfiguration config)
        {
            Round = round;
            Letter = config.Group;
            DirectQualifiers = config.DirectQualifiers;
            ExtraQualifiers = config.NextFastestSkaters;
            SkipSkaters = config.NonQualifiers;
            // One race per skaters-on-line entry, numbered from 1, with its skater count.
            _races = config.SkatersOnLine.Select((x, y) => new ProgressionRace(this , y + 1) { NumberOfSkaters = x }).ToList();
        }

        /// <summary>
        /// This constructor is used to construct rounds when the races are to be configured manually
        /// </summary>
        /// <param name="round"></param>
        public ProgressionGroup(ProgressionRound round)
        {
            Round = round;
            Letter = 'A';
            _races = new List<ProgressionRace>();
        }

        #endregion

        #region Methods
        public void QualifySkaters()
        {
            if (!IsRaced)
                throw new InvalidOperationException("Group has not raced");
            // Clear previous extra and skip flags first so rescoring does not count stale extra
            // qualifiers in the subtraction below.
            DeQualifySkaters();
            // Order results by the round's extra-qualifier selector so the fastest non-advancing
            // skaters come first; the reversed list below then puts the slowest first for
            // skipping.
            var skaters = Results.OrderBy(Round.Settings.ExtraQualifiers, new SelectorContext(this)).ToList();
            // Remaining slots = direct qualifiers per race times race count plus extra qualifiers,
            // minus skaters already advancing. Example: 2 direct x 3 races + 2 extra = 8; with 6
            // already advancing, 2 extra qualifiers are marked.
            var extraSkaters = (DirectQualifiers.GetValueOrDefault() * Races.Count) + ExtraQualifiers.GetValueOrDefault() - Results.Count(x => x.IsAdvancing);
            if (extraSkaters > 0)
                foreach (var skater in skaters.Where(x => x.CanQualify).Take(extraSkaters))
                    skater.IsExtraQualifier = true;
            // Reversing puts the lowest-ranked skaters first, so skipping is applied to the bottom
            // of the order.
            skaters.Reverse();
            var skip = SkipSkaters.GetValueOrDefault();
            // Only skaters not already advancing can be marked as skipped, so a qualifier is never
            // also skipped.
            if (skip > 0)
                foreach (var skater in skaters.Where(x => x.CanProgress && !x.IsAdvancing).Take(skip))
                    skater.IsSkipped = true;
        }

        /// <summary>
        /// Resets the latter group(s) and their races to be empty
        /// </summary>
        public void ClearSkaterAssignments()
        {
            // Seeding of later groups is reset only when none of their races have been raced, so
            // recorded results are kept.
            if (Next.Any(x => x.Races.Any(y => y.IsSeeded)))
            {
                if (!Next.Any(x => x.Races.Any(y => y.IsRaced)))
                {
                    // no skater has raced so reset the seeding
                    foreach (var race in Next.SelectMany(x => x.Races))
                        race.SkaterAssignments.Clear();
                }
            }
        }

        /// <summary>
        /// Uses the lane draw key to assign skaters to lanes
        /// </summary>
        public void AssignLanes()
        {
            foreach (var race in Races)
                race.AssignLanes();
        }

        /// <summary>
        /// Clone the group without any seeding applied
        /// </summary>
        /// <returns></returns>
        public ProgressionGroup Clone()
        {
            // Only the round is copied; letter is 'A' and races, qualifier counts and links are
            // empty.
            return new ProgressionGroup(Round);
        }

        /// <summary>
        /// Returns true if this group has the exact same configuration as the provided group (the skaters may be different)
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public bool IsSame(ProgressionGroup group)
        {
            return Round.IsSame(group.Round);
        }

        /// <summary>
        /// Shuffles the heats in a round - preserving the skaters in each heat, but changing the heat number only
        /// </summary>
        public void ShuffleHeats()
        {
            // Snapshot each race's assignments as lists before clearing, so heats can be rewritten
            // in place without losing skaters.
            var newRaceOrder = Races.Shuffle(Env.Random).Select(x => x.SkaterAssignments.ToList()).ToList();
            for (var i = 0; i < Races.Count; i++)
            {
                Races[i].SkaterAssignments.Clear();
                Races[i].SkaterAssignments.AddRange(newRaceOrder[i]);
                // Point each assignment back at its new race so the race reference matches the
                // list that now holds it.
                foreach (var s in newRaceOrder[i])
                    s.Race = Races[i];
            }
        }

        /// <summary>
        /// This method will seed all the skaters in a round from the placement seeds,
        /// then advance skaters from previous rounds to the next ronnd based on the 
        /// skater advancement rules.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void Seed()
        {
            // Seeding must start from empty races; otherwise skaters would be distributed twice.
            if (Skaters.Any())
                throw new InvalidOperationException("Races in this group have skaters assigned. Clear the skaters to reseed the group");
            if (Previous == null)
            {
                // Exclusions are rebuilt for the first round, so scratched skaters are recorded
                // again rather than duplicated.
                Round.Exclusions.Clear();
                Seed(Round.Distance.Division.Division.Skaters.Where(x => !x.IsScratched));
                Round.Exclusions.AddRange(Round.Distance.Division.Division.Skaters.Where(x => x.IsScratched).Select(x => new RoundExclusion(Round, x, RoundExclusionReason.Scratched)));
            }
            else
            {
                // A later group is filled by the previous group pushing its qualifiers,
                // non-qualifiers and skippers forward.
                Previous.AdvanceSkaters();

                if (!Round.Distance.IsElimination)
                {
                    // Skipping skaters enter this group from whichever group names it as its skip
                    // target; elimination distances have no skipping.
                    var fromGroup = Round.Distance.Rounds.SelectMany(x => x.Groups).FirstOrDefault(x => x.SkatersSkipTo == this);
                    if (fromGroup != null)
                        Seed(fromGroup.SkatersSkippingRound);
                }
            }
            // Heat order is randomised after seeding, keeping each heat's skaters together.
            ShuffleHeats();
        }

        /// <summary>
        /// This method will seed the specified skaters from the placement seeds
        /// </summary>
        /// <param name="skaters"></param>
        public void Seed(IEnumerable<Skater> skaters, IEnumerable<ProgressionRace> races = null)
        {
            // Skaters are ordered by placement seed before being spread over the races with the
            // round's seeding style.
            skaters.OrderBy(x => Round.PlacementSeeds[x]).DistributeTo(races ?? Races, Round.Settings.SeedingStyle);
            AssignLanes();
        }

        private void AdvanceSkaters()
        {
            SkatersQualifyTo.Seed(SkatersQualified);

            if (!Round.Distance.IsElimination)
            {
                // Single throws unless every progress target belongs to exactly one round, since
                // one seeding selector is used for all of them.
                var nextSeeding = SkatersProgressTo.Select(x => x.Round).Distinct().Single().Settings.Seeding;
                SkatersProgressTo.Seed(this, SkatersNotQualified.OrderBy(nextSeeding, new SelectorContext(this)));
            }

            ExcludeSanctionedSkaters();

            // Heat shuffling is skipped under tests so seeding results stay repeatable.
            if (!Tests.IsRunning)
                foreach (var group in Next)
                    group.ShuffleHeats();
        }

        private void DeQualifySkaters()
        {
            foreach (var skater in Results)
            {
                skater.IsExtraQualifier = false;
                skater.IsSkipped = false;
            }
        }

        private void ExcludeSanctionedSkaters()
        {
            if (Round.Next == null)
                return;

            // Remove sanction exclusions this group created earlier in every later round before
            // adding current ones, so re-advancing does not duplicate them.
            foreach (var round in Round.Next.Traverse(x => x.Next))
                round.Exclusions.Remove(x => x.Reason == RoundExclusionReason.Sanctioned && ((ProgressionRace)x.Sanction.Race).Group == this);

            // Only sanctions whose code forbids progressing exclude a skater from later rounds.
            var thisExclusions = Results.Where(x => x.Sanctions.Any(a => !a.Code.CanProgress))
                .Select(x => new RoundExclusion(Round, x.Skater, x))
                .ToList();

            if (thisExclusions.Any())
            {
                foreach (var round in Round.Next.Traverse(x => x.Next))
                    round.Exclusions.AddRange(thisExclusions);
            }
        }

        #endregion

        public override string ToString() => Name;

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Round", Round);
            json.Write("Letter", Letter);
            json.Write("DirectQualifiers", DirectQualifiers);
            json.Write("ExtraQualifiers", ExtraQualifiers);
            json.Write("SkipSkaters", SkipSkaters);
            json.Write("Races", Races);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Round = json.Read<ProgressionRound>("Round");
            Letter = json.Read<char>("Letter");
            DirectQualifiers = json.Read<int?>("DirectQualifiers");
            ExtraQualifiers = json.Read<int?>("ExtraQualifiers");
            SkipSkaters = json.Read<int?>("SkipSkaters");
            _races = json.Read<List<ProgressionRace>>("Races");
            // Next is not serialized, so it starts empty after loading and must be rebuilt by the
            // caller.
            Next = new List<ProgressionGroup>();
        }
    }

}
