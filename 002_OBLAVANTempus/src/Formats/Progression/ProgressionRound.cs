using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Formats.Progression
{
    /// <summary>
    /// Represents a round of racing, from final to prelims
    /// </summary>
    public class ProgressionRound : Event, ISerializable, IInheritable<Rules>
    {
        #region Event property overrides

        /// <inheritdoc />
        public override Competition Competition => Distance.Division.Event.Competition;


        /// <summary>
        /// The distance this round is configured for
        /// </summary>
        public ProgressionDistance Distance { get; private set; }


        /// <summary>
        /// The round type of this round
        /// </summary>
        public Round Type { get; set; }


        /// <inheritdoc />
        public override string Name => $"{Distance} {Type.ToPlural()}";


        /// <inheritdoc />
        public override IEnumerable<ProgressionRace> Races => Groups.SelectMany(x => x.Races);

        /// <inheritdoc />
        public override InheritedValue<Rules> Rules => Distance.Rules;

        #endregion

        #region Public properties

        /// <summary>
        /// The groups of racers to compete in this round
        /// </summary>
        public List<ProgressionGroup> Groups { get; private set; } = [];

        /// <summary>
        /// Skaters that have been excluded from this round
        /// </summary>
        public List<RoundExclusion> Exclusions { get; private set; } = [];

        /// <summary>
        /// Placement seeds calculated for this round.
        /// This will be the order of the skaters, used to breakdown skaters into groups
        /// </summary>
        public Dictionary<Skater, ComputedSkaterRank> PlacementSeeds { get; private set; } = [];

        /// <summary>
        /// Position seeds calculated for this round.
        /// This will be the starting order of the skaters
        /// </summary>
        public Dictionary<Skater, ComputedSkaterRank> PositionSeeds { get; private set; } = [];


        /// <summary>
        /// The qualification settings this round is based on
        /// </summary>
        public RoundSettings Settings => IsFirstInDivision ? Rules.Value.FirstRoundInCompetition :
                                         Distance.Iteration > 1 && IsFirstInDistance ? Rules.Value.FirstInDistanceOfSubsequentDistances :
                                         IsFirstInDistance ? Rules.Value.FirstRoundInDistance :
                                         IsLast ? Rules.Value.Finals :
                                         Rules.Value.QualifyingRounds;


        /// <summary>
        /// All of the race results in this round
        /// </summary>
        public IEnumerable<RaceResult> Results => Groups.Where(x => x.IsRaced).SelectMany(x => x.Results);


        /// <summary>
        /// Is this the first round in the division
        /// </summary>
        public bool IsFirstInDivision => Distance.Division.Distances.SelectMany(x => x.Rounds).OrderBy(x => x.Number).First() == this;


        /// <summary>
        /// Is this the first round in the distance
        /// </summary>
        public bool IsFirstInDistance => Distance.Rounds.OrderBy(x => x.Type).First() == this;


        /// <summary>
        /// Is this the last round in the distance
        /// </summary>
        public bool IsLast => Type == Round.Final;


        /// <summary>
        /// Has this round been started
        /// </summary>
        public bool HasStarted => Groups.Any(x => x.IsRaced);


        /// <summary>
        /// Does this round use seeding
        /// </summary>
        public bool IsSeeded => Races.Any(x => x.IsSeeded);


        /// <summary>
        /// Do skaters get points for this round
        /// </summary>
        public bool AwardsPoints => Type == Round.Final;


        /// <summary>
        /// Has self configured group totals so that they add up the number of skaters
        /// </summary>
        public bool HasValidConfiguration => EligibleSkaters.Count() == Races.Sum(x => x.NumberOfSkaters);


        /// <summary>
        /// Can the groups of this round be reconfigured
        /// </summary>
        public bool CanReconfigure => !Distance.IsElimination || (!Results.Any() && IsFirstInDistance);

        /// <summary>
        /// This round is not the first round in the distance and the previous round has been raced
        /// </summary>
        public bool CanSeed => !IsFirstInDistance ? Previous?.IsRaced ?? false : true;


        /// <summary>
        /// The next round in the distance. 
        /// This will be null if this is the final
        /// </summary>
        public ProgressionRound? Next => IsLast ? null : Distance[Type.Next().Value];


        /// <summary>
        /// The previous round in the distance
        /// This will be null if this is the first round
        /// </summary>
        public ProgressionRound? Previous => IsFirstInDistance ? null : Distance[Type.Previous().Value];



        /// <summary>
        /// All of the skaters that have advanced from this round
        /// </summary>
        public IEnumerable<Skater> SkatersQualified => Results.Where(x => x.IsAdvancing).Select(x => x.Skater);

        /// <summary>
        /// All of the skaters that have not advanced from this round
        /// </summary>
        public IEnumerable<Skater> SkatersNotQualified => Results.Where(x => !x.IsAdvancing && !x.IsSkipped).Select(x => x.Skater);

        /// <summary>
        /// All of the skaters who got a bye to the next round
        /// </summary>
        public IEnumerable<Skater> SkatersSkippingRound => Results.Where(x => x.IsSkipped).Select(x => x.Skater);

        /// <summary>
        /// All of the skaters assigned to the races of this round
        /// </summary>
        public IEnumerable<Skater> Skaters => Races.SelectMany(x => x.Skaters);


        /// <summary>
        /// All of the skaters eligible to be assigned on this round
        /// </summary>
        public IEnumerable<Skater> EligibleSkaters
        {
            // Which skaters are eligible depends on the round's position. The first round in the
            // distance, and an elimination final, take every unscratched skater in the division.
            // Other elimination rounds take only those who advanced from the previous round.
            // Non-elimination rounds collect skaters routed to this round by any group in the
            // distance.
            get
            {
                IEnumerable<Skater> all;

                if (Previous == null)
                {
                    // With no previous round there are no results to filter by, so the whole
                    // unscratched division is eligible.
                    all = Distance.Division.Division.Skaters.Where(x => !x.IsScratched);
                }
                else if (Distance.IsElimination)
                {

                    if (IsLast)
                    {
                        // An elimination final draws from the whole division, not only from the
                        // previous round's advancers. LoadEliminationFinals later drops skaters
                        // whose last result cannot progress.
                        all = Distance.Division.Division.Skaters.Where(x => !x.IsScratched);
                    }
                    else
                    {
                        all = Previous.Results.Where(x => x.IsAdvancing)
                                              .Select(x => x.Skater)
                                              .Where(x => !x.IsScratched);
                    }
                }
                else
                {
                    // Three routes feed this round: a group's qualifiers, its bye skaters, and its
                    // non-qualifiers. Non-qualifiers count only when every SkatersProgressTo
                    // target is this round. If the targets span several distinct rounds,
                    // SingleOrDefault throws rather than picking one.
                    all = Distance.Rounds.SelectMany(x => x.Groups.Where(a => a.SkatersQualifyTo?.Round == this))
                                         .SelectMany(x => x.SkatersQualified)
                                         .Concat(Distance.Rounds.SelectMany(x => x.Groups.Where(a => a.SkatersSkipTo?.Round == this))
                                         .SelectMany(x => x.SkatersSkippingRound))
                                         .Concat(Distance.Rounds.SelectMany(x => x.Groups.Where(a => a.SkatersProgressTo?.Select(y => y.Round)
                                                                                                                        .Distinct()
                                                                                                                        .SingleOrDefault() == this))
                                         .SelectMany(x => x.SkatersNotQualified))
                                        .Where(x => !x.IsScratched);
                }

                return all;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Create a new race round
        /// </summary>
        /// <param name="distance">The distance parent that this round belongs to</param>
        /// <param name="type">The type of the round</param>
        public ProgressionRound(ProgressionDistance distance, Round type)
        {
            // Competition, Name and Rules all read through Distance, so a null distance is
            // rejected here rather than failing later on first use.
            Distance = distance ?? throw new ArgumentNullException(nameof(distance));
            Type = type;
        }

        /// <summary>
        /// Create a new race round from a qualification round configuration
        /// </summary>
        /// <param name="distance">The progression distance instance to assign to the round</param>
        /// <param name="type">The round to build instances for</param>
        /// <param name="config">The race configuration holding the groups of the round</param>
        public ProgressionRound(ProgressionDistance distance, Round type, Tables.RaceConfiguration config) : this(distance, type)
        {
            // A configuration table holds groups for every round type, so only the groups matching
            // this round's type are built here.
            foreach (var item in config.Groups.Where(x => x.Type == type))
            {
                Groups.Add(new ProgressionGroup(this, item));
            }
        }


        /// <summary>
        /// Remove a group from the round and resort the groups
        /// </summary>
        /// <param name="group">The group to remove</param>
        public void RemoveGroup(ProgressionGroup group)
        {
            if (group == null)
            {
                throw new ArgumentNullException(nameof(group));
            }

            if (!Groups.Contains(group))
            {
                throw new ArgumentException("Progression does not contain the specified group");
            }


            Groups.Remove(group);

            // Remaining groups are relettered from 'A' in their existing letter order, so removing
            // B from A, B, C leaves A and B with no gap.
            char letter = 'A';
            foreach (var match in Groups.OrderBy(x => x.Letter))
            {
                match.Letter = letter++;
            }
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Compute seeds for this round
        /// </summary>
        public void CalculateSeeds()
        {
            // Seeds are computed for every unscratched skater in the division, not only the
            // eligible ones. This lets later lookups by eligible skater always find an entry.
            var skaters = Distance.Division.Division.Skaters.Where(x => !x.IsScratched).ToList();
            // Later rounds rank against the previous round's results. The first round has none, so
            // it ranks against the distance as a whole.
            var context = Previous == null ? new SelectorContext(Distance) : new SelectorContext(Previous);

            PlacementSeeds = ComputedSkaterRank.Compute(skaters, Settings.Seeding, context).ToDictionary(x => x.Skater);
            PositionSeeds = ComputedSkaterRank.Compute(skaters, Settings.LanePosition, context).ToDictionary(x => x.Skater);
        }

        /// <summary>
        /// Find the group this skater was in previously
        /// </summary>
        /// <param name="skater">The skater to find</param>
        /// <returns>The group this skater was in</returns>
        public ProgressionGroup FindPreviousGroup(Skater skater)
        {
            // The search walks back round by round and returns the most recent round in which the
            // skater has a result. It returns null if the skater never raced in an earlier round.
            for (var round = Previous; round != null; round = round.Previous)
            {
                if (round.Results.Any(x => x.Skater == skater))
                {
                    return round.Groups.First(x => x.Results.Any(a => a.Skater == skater));
                }
            }

            return null;
        }

        /// <summary>
        /// Seed the skaters in the round
        /// </summary>
        public void Seed()
        {
            // Seeds are recalculated before the assignment check, so the seed dictionaries are
            // refreshed even when the throw below follows.
            CalculateSeeds();

            // Seeding refuses to overwrite existing assignments. Every race in the round must be
            // cleared first.
            if (Races.Any(x => x.Skaters.Any()))
            {
                throw new InvalidOperationException("Races in round have skaters assigned. Clear the skaters to reseed the round");
            }

            if (IsLast && Distance.IsElimination && Previous != null)
            {
                LoadEliminationFinals();
                return;
            }
            else if (Distance.QualificationTable.Value.Name == "Super Final")
            {
                LoadSuperFinal();
                return;
            }


            foreach (var group in Groups)
            {
                // Groups that already have skaters are left as they are, so only empty groups are
                // seeded.
                if (!group.Skaters.Any())
                {
                    group.Seed();
                }
            }
        }

        private void LoadSuperFinal()
        {
            // Eligible skaters are queued in placement-seed order and dealt out group by group.
            // Each group takes up to its size, and once the queue runs out the remaining groups
            // get fewer or none.
            var placementQueue = EligibleSkaters.OrderBy(x => PlacementSeeds[x]).ToQueue();

            foreach (var group in Groups)
            {
                group.Seed(placementQueue.Dequeue(Math.Min(group.NumberOfSkaters, placementQueue.Count)));
            }
        }

        private void LoadEliminationFinals()
        {
            // This maps each unscratched skater to their result in the highest-typed round raced
            // so far. It is used to remove skaters whose latest result forbids progressing. Last
            // throws for a skater who has no result in the distance.
            var lastRace = Previous == null ? null : Distance.Division.Division.Skaters.Where(x => !x.IsScratched)
                                                                                       .Select(x => Distance.AllResults.Where(y => y.Skater == x)
                                                                                                                       .OrderBy(a => (a.Race as ProgressionRace).Group.Round.Type)
                                                                                                                       .Last())
                                                                                       .ToDictionary(x => x.Skater);

            var placementQueue = EligibleSkaters.OrderBy(x => PlacementSeeds[x]).ToQueue();

            foreach (var group in Groups)
            {
                // Min keeps the dequeue from over-reading. For example, with 5 skaters left and a
                // group of 8, only 5 are taken.
                var skaters = placementQueue.Dequeue(Math.Min(group.NumberOfSkaters, placementQueue.Count)).ToList();

                group.Seed(skaters);

                if (lastRace != null)
                {
                    foreach (var race in group.Races)
                    {
                        // Skaters are removed after seeding, so a group can end up below its
                        // configured size. A missing last result counts as able to progress.
                        race.SkaterAssignments.RemoveAll(x => !(lastRace[x.Skater]?.CanProgress ?? true));
                    }
                }
            }
        }


        /// <summary>
        /// Rank the skaters in this round
        /// </summary>
        public void RankSkaters()
        {
            // The first round in the distance has no prior context to rank against, so its results
            // keep whatever rankings they already have.
            if (IsFirstInDistance)
            {
                return;
            }


            var ordered = Results.OrderBy(Settings.Seeding, new SelectorContext(this));
            int rank = 0;

            foreach (var item in ordered)
            {
                // Rankings are 1-based and follow the order set by the round's seeding selectors.
                item.Ranking = ++rank;
            }
        }

        /// <summary>
        /// Assign the advance/progress targets for the previous and next rounds.
        /// If a group cannot progress in the order it is defined, it will resort to the least amount of additional skaters in any round possible
        /// </summary>
        public void MatchRounds()
        {
            if (IsLast)
            {
                throw new InvalidOperationException("No subesequent rounds");
            }


            // Groups in both rounds are paired in list order. Each current group takes next-round
            // groups until their combined size is at least its own. For example, a group of 8
            // facing next groups of 4 and 4 takes both.
            var cur = new Queue<ProgressionGroup>(Groups);
            var next = new Queue<ProgressionGroup>(Next.Groups);

            while (cur.TryDequeue(out var curGroup))
            {
                while (curGroup.Next.Sum(x => x.NumberOfSkaters) < curGroup.NumberOfSkaters && next.TryDequeue(out var nextGroup))
                {
                    curGroup.Next.Add(nextGroup);
                }
            }


            foreach (var group in Groups)
            {
                // The lowest-lettered linked group receives the qualifiers, and any other linked
                // groups receive the progressing non-qualifiers. First throws if a group was given
                // no next group.
                group.SkatersQualifyTo = group.Next.OrderBy(x => x.Letter).First();
                
                group.SkatersProgressTo = group.Next.OrderBy(x => x.Letter).Skip(1).ToList();


                if (group.SkipSkaters.GetValueOrDefault() > 0)
                {
                    // Bye skaters go to the last group two rounds ahead. That group is also added
                    // to Next so that its Previous link is set below.
                    group.Next.Add(group.SkatersSkipTo = Next.Next.Groups.Last());
                }

                foreach (var other in group.Next)
                {
                    other.Previous = group;
                }
            }
        }

        /// <summary>
        /// Renumber the races of this round
        /// </summary>
        public void Renumber()
        {
            // All numbers are zeroed first, because the count below only counts races that already
            // have a number.
            foreach (var race in Races)
            {
                race.Number = 0;
            }



            foreach (var race in Races.OrderByDescending(x => x.Group.Letter).ThenBy(x => x.Heat))
            {
                // Numbers are the event number times 100 plus a running count. For example, event
                // 3 gives 301, 302 and so on, ordered from the highest group letter down and then
                // by heat.
                race.Number = (race.Event.Number * 100) + race.Event.Races.Count(x => x.Number != 0) + 1;
            }
        }

        /// <summary>
        /// Is self the same as another
        /// </summary>
        /// <param name="round">The round to compare to</param>
        /// <returns>True if self is the same as the other</returns>
        public bool IsSame(ProgressionRound round)
        {
            return Distance.IsSame(round.Distance) && Type == round.Type;
        }

        /// <inheritdoc />
        public override string ToString() => Name;


        InheritedValue<Rules> IInheritable<Rules>.Value => Rules;

        #endregion

        #region Nested classes

        /// <summary>
        /// A list of progression rounds
        /// </summary>
        public class List : System.Collections.Generic.List<ProgressionRound>
        {
            /// <inheritdoc />
            public List() { }

            /// <inheritdoc />
            public List(System.Collections.Generic.List<ProgressionRound> rounds) : base(rounds.Count)
            {
                AddRange(rounds);
            }


            /// <summary>
            /// Gets the progression round of a type
            /// </summary>
            /// <param name="round">The round to retrieve</param>
            /// <returns>The progression round of the type</returns>
            public ProgressionRound this[Round round] => this.First(x => x.Type == round);
        }

        #endregion

        #region Serialization

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Distance", Distance);
            json.Write("Type", Type);
            json.Write("Number", Number);
            json.Write("Groups", Groups);
            json.Write("Exclusions", Exclusions);
            json.Write("PlacementSeeds", (IDictionary<Skater, ComputedSkaterRank>)PlacementSeeds);
            json.Write("PositionSeeds", (IDictionary<Skater, ComputedSkaterRank>)PositionSeeds);


        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Distance = json.Read<ProgressionDistance>("Distance");
            Type = json.Read<Round>("Type");
            Number = json.Read<int>("Number");
            Groups = json.Read<List<ProgressionGroup>>("Groups");
            Exclusions = json.Read<List<RoundExclusion>>("Exclusions");

            // Files older than version 4 store seeds in a format that is read but discarded.
            // RepairV3 later recalculates them.
            if (json.Version < 4)
            {
                json.Read<Skater, Tempus.IO.v3.SkaterRankMetrics>("PlacementSeeds");
                json.Read<Skater, Tempus.IO.v3.SkaterRankMetrics>("PositionSeeds");
            }
            else
            {
                PlacementSeeds = json.Read<Skater, ComputedSkaterRank>("PlacementSeeds");
                PositionSeeds = json.Read<Skater, ComputedSkaterRank>("PositionSeeds");
            }

            // Seeds are null-guarded so that callers can always index the dictionaries, even when
            // a file omits these entries.
            if (PlacementSeeds == null)
            {
                PlacementSeeds = new Dictionary<Skater, ComputedSkaterRank>();
            }
            if (PositionSeeds == null)
            {
                PositionSeeds = new Dictionary<Skater, ComputedSkaterRank>();
            }
        }
        #endregion

        #region Legacy file format
        internal void RepairV3()
        {
            CalculateSeeds();
        }
        #endregion
    }

}
