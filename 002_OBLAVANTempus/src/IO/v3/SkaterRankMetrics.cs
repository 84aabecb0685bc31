/*
 * Ranks skaters by working out a list of ranking factors for each one within a competition scope
 * and comparing the resulting values factor by factor. A constructor or a static Compute overload
 * wraps the scope in a nested Context. That Context fills in every enclosing scope and collects
 * the skater's race results at the level each factor asks for, and the private Compute turns each
 * factor into one comparable value. CompareTo walks the factor list in order, uses MetricDefaults
 * in place of missing values and reverses the direction for Points and Block. For storage, factors
 * and values are written as two parallel lists and paired up again by index on reading.
 */
using Spin.Pillars;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using OBLAVAN.Tempus.Formats;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;

using Round = OBLAVAN.Tempus.Formats.Progression.Round;

namespace OBLAVAN.Tempus.IO.v3;

public class SkaterRankMetrics : ISerializable, IComparable<SkaterRankMetrics>
{
    /// <summary>
    /// Values CompareTo uses in place of a null factor value; with Place at 1000 and Time at three
    /// hours, a missing finish or time sorts behind real ones.
    /// </summary>
    private static Dictionary<RankingMetric, object?> MetricDefaults = new()
    {
        { RankingMetric.Place, 1000 },
        { RankingMetric.Points, 0m },
        { RankingMetric.Block, 0 },
        { RankingMetric.Time, TimeSpan.FromHours(3) },
        { RankingMetric.Sanction, 0 },
        { RankingMetric.Qualifier, 3 },
    };

    /// <summary>
    /// JSON whole numbers come back as long, points as double or long, and times as strings, so each
    /// metric converts back to the type Compute produced; a null stays null and later falls back to
    /// MetricDefaults.
    /// </summary>
    private static Dictionary<RankingMetric, Func<object?, IComparable>> MetricDeserializers = new()
    {
        { RankingMetric.Place, x => x is not null ? (IComparable)(int)(long)x : default },
        { RankingMetric.Points, x => x is not null ? (IComparable)Convert.ToDecimal(x) : default },
        { RankingMetric.Block, x => x is not null ? (IComparable)(int)(long)x : default },
        { RankingMetric.Time, x => x is not null ? (IComparable)TimeSpan.Parse((string)x) : default },
        { RankingMetric.Sanction, x => x is not null ? (IComparable)(int)(long)x : default },
        { RankingMetric.Qualifier, x => x is not null ? (IComparable)(int)(long)x : default },
    };


    /// <summary>
    /// Metrics where a larger value ranks first; CompareTo negates their comparison, so 12 points
    /// sorts ahead of 9.
    /// </summary>
    private static HashSet<RankingMetric> SortDescending = new()
    {
        RankingMetric.Points,
        RankingMetric.Block
    };

    /// <summary>
    /// Works out one factor for the skater in the given context. A random factor returns a fresh
    /// random number before Level is read, so it needs no level or metric; every other factor must
    /// have a Level. At national level, Time and Points come from the skater's own seed times and
    /// points for the factor's distance, while the other levels work on his results in the matching
    /// scope of the context.
    /// </summary>
    private static object? Compute(RankingFactor factor, Context context)
    {
        if (factor.Randomize is true)
        {
            return Env.Random.Next();
        }

        var level = factor.Level!.Value;

        // A local function, so context.Distance is read only when the factor names no distance and
        // a national Time or Points value is needed.
        int distance() => factor.Distance ?? context.Distance.Meters;

        switch (factor.Metric)
        {
            case RankingMetric.Time:
                // No seed time for the distance gives null, which CompareTo reads as three hours;
                // other levels get his fastest official time.
                return level == RankingLevel.National ? context.Skater.SeedTimes.TryGetValue(distance(), out var seedTime) ? seedTime : default(TimeSpan?) : context.FastestTime(level);

            case RankingMetric.Points:
                return level == RankingLevel.National ? context.Skater.Points[distance()] : context.TotalPoints(level);

            case RankingMetric.Place:
                {
                    if (level == RankingLevel.National)
                        throw new NotSupportedException();

                    // Only a distance-level composite packs his places; every other level or
                    // aggregate takes his best finish.
                    if (level != RankingLevel.Distance || factor.Aggregate != RankingAggregate.Composite)
                        return context.BestFinish(level);

                    // A result without a finish place counts as 31, so an unfinished heat weighs
                    // as heavily as possible in the packed value.
                    var res = context
                        .GetResults(level)
                        .Select(x => x.FinishPlace ?? 31);

                    return MakeComposite(res, 3);
                }

            case RankingMetric.Block:
                // Highest round type, as an int, among his progression races at this level; with
                // none, DefaultIfEmpty makes the maximum 0, and since Block sorts descending a
                // higher round type ranks first.
                return context.GetResults(level).Select(x => x.Race).OfType<ProgressionRace>().Select(x => (int)x.Group.Round.Type).DefaultIfEmpty().Max();

            case RankingMetric.Qualifier:
                {
                    // Only his last result at this level counts; as the sort is ascending, a
                    // direct qualifier (0) ranks ahead of an official advance, an extra qualifier,
                    // and no qualification or no result (3).
                    var last = context.GetResults(level).LastOrDefault();

                    if (last is null) return 3;

                    return
                        last.IsDirectQualifier ? 0 :
                        last.IsAdvancedByOfficial ? 1 :
                        last.IsExtraQualifier ? 2 :
                        3;
                }

            case RankingMetric.Sanction:
                if (level == RankingLevel.National)
                    throw new NotSupportedException();

                // Highest sanction rank among his results at this level, 0 when he has none; the
                // sort is ascending, so a higher rank sorts later.
                return context.GetSanctions(level).Select(x => x.Code.Rank).DefaultIfEmpty().Max();
        }

        // Reached for a metric no case handles, including a factor whose Metric is null.
        throw new NotImplementedException(factor.Metric.ToString());
    }
    private static long MakeComposite(IEnumerable<int> source, int width)
    {
        // Packs one place per heat, width bits each; the source is reversed, so the last result
        // ends up in the highest bits and compositions compare latest-heat-first, earlier heats
        // breaking ties (as Upgrade turns Composite into Last). Each place is masked to its low
        // width bits; with width 3, places 8 and up wrap (31 keeps only 7). Example: places 2,5
        // give (5<<3)|2 = 42. A 64-bit accumulator holds 21 fields of width 3 before the latest
        // ones shift out.
        return (long)source.Reverse().Aggregate(0UL, (x, y) => x << width | (uint)(~(-1 << width) & y));
    }

    public Skater Skater { get; private set; } = default!;
    /// <summary>
    /// One entry per ranking factor, in the order given; CompareTo pairs entries by index, so both
    /// sides must be built from the same factor list.
    /// </summary>
    public List<(RankingFactor factor, IComparable? value)> Factors { get; private set; } = default!;

    /// <summary>
    /// Leaves Skater and Factors unset until Deserialize fills them.
    /// </summary>
    public SkaterRankMetrics() { }
    public SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, Competition competition) : this(skater, ranks, new Context(skater, competition)) { }
    public SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, Division competition) : this(skater, ranks, new Context(skater, competition)) { }
    public SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, Format competition) : this(skater, ranks, new Context(skater, competition)) { }
    public SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, ProgressionDistance competition) : this(skater, ranks, new Context(skater, competition)) { }
    public SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, ProgressionRound competition) : this(skater, ranks, new Context(skater, competition)) { }
    public SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, ProgressionGroup competition) : this(skater, ranks, new Context(skater, competition)) { }
    public SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, ProgressionRace competition) : this(skater, ranks, new Context(skater, competition)) { }
    /// <summary>
    /// Every factor is computed once here, so a random factor draws its number at construction and
    /// keeps it for all later comparisons.
    /// </summary>
    private SkaterRankMetrics(Skater skater, IEnumerable<RankingFactor> ranks, Context context)
    {
        Skater = skater;
        Factors = ranks.Select(x => (x, (IComparable?)Compute(x, context))).ToList();
    }

    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, RankingFactor criteria, Competition context)
    {
        return Compute(skaters, EnumerableEx.Single(criteria), context);
    }
    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, Competition context)
    {
        return Compute(skaters, criteria, x => new Context(x, context));
    }

    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, RankingFactor criteria, Division context)
    {
        return Compute(skaters, EnumerableEx.Single(criteria), context);
    }
    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, Division context)
    {
        return Compute(skaters, criteria, x => new Context(x, context));
    }

    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, RankingFactor criteria, Format context)
    {
        return Compute(skaters, EnumerableEx.Single(criteria), context);
    }
    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, Format context)
    {
        return Compute(skaters, criteria, x => new Context(x, context));
    }

    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, RankingFactor criteria, ProgressionDistance context)
    {
        return Compute(skaters, EnumerableEx.Single(criteria), context);
    }
    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, ProgressionDistance context)
    {
        return Compute(skaters, criteria, x => new Context(x, context));
    }

    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, RankingFactor criteria, ProgressionRound context)
    {
        return Compute(skaters, EnumerableEx.Single(criteria), context);
    }
    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, ProgressionRound context)
    {
        return Compute(skaters, criteria, x => new Context(x, context));
    }

    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, RankingFactor criteria, ProgressionGroup context)
    {
        return Compute(skaters, EnumerableEx.Single(criteria), context);
    }
    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, ProgressionGroup context)
    {
        return Compute(skaters, criteria, x => new Context(x, context));
    }

    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, RankingFactor criteria, ProgressionRace context)
    {
        return Compute(skaters, EnumerableEx.Single(criteria), context);
    }
    public static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, ProgressionRace context)
    {
        return Compute(skaters, criteria, x => new Context(x, context));
    }

    /// <summary>
    /// Evaluation is deferred: nothing is computed until the result is enumerated, and each
    /// enumeration builds new metrics and draws new random values. OrderBy uses CompareTo with
    /// random factors allowed; as its sort is stable, skaters that compare equal keep their input
    /// order.
    /// </summary>
    private static IEnumerable<SkaterRankMetrics> Compute(IEnumerable<Skater> skaters, IEnumerable<RankingFactor> criteria, Func<Skater, Context> context)
    {
        return
            skaters
            .Select(x => new SkaterRankMetrics(x, criteria, context(x)))
            .OrderBy(x => x);
    }

    public int CompareTo(SkaterRankMetrics other)
    {
        // Random factors take part, so they can break ties left by the factors before them.
        return CompareTo(other, true);
    }
    /// <summary>
    /// Compares factor by factor and stops at the first difference, so earlier factors take
    /// precedence and later ones only break ties; with no factors the result is 0. The loop runs
    /// over this instance's Factors count, so other needs at least as many entries.
    /// </summary>
    public int CompareTo(SkaterRankMetrics other, bool allowRandom)
    {
        var result = 0;

        for (int i = 0; i < Factors.Count; i++)
        {
            var current = Factors[i];
            var compare = other.Factors[i];

            if (current.factor != compare.factor)
            {
                throw new Exception($"Cannot compare '{current.factor}' to '{other.Factors[i].factor}'");
            }

            // Reached only when all earlier factors were equal, so disallowing random leaves the
            // two tied and also ignores any factors after this one.
            if (current.factor.Randomize is true && allowRandom is false)
            {
                return 0;
            }

            // A null value takes the metric's default, which requires the factor to have a Metric.
            var value1 = current.value ?? (IComparable?)MetricDefaults[current.factor.Metric!.Value];
            var value2 = compare.value ?? MetricDefaults[compare.factor.Metric!.Value];

            result = value1!.CompareTo(value2!);

            // A factor with no Metric keeps ascending order.
            if (current.factor.Metric.HasValue)
            {
                if (SortDescending.Contains(current.factor.Metric.Value))
                {
                    result = -result;
                }
            }

            if (result != 0)
            {
                break;
            }
        }

        return result;
    }

    void ISerializable.SerializeTo(JsonSerializer json)
    {
        json.Write(nameof(Skater), Skater);
        // Factors and values go out as two parallel lists, and Deserialize pairs them again by
        // position.
        json.Write(nameof(Factors), Factors.Select(x => x.factor));
        json.Write("FactorValues", Factors.Select(x => x.value));
    }
    void ISerializable.Deserialize(JsonDeserializer json)
    {
        Skater = json.Read<Skater>(nameof(Skater))!;

        var factors = json.Read<IEnumerable<RankingFactor>>(nameof(Factors))!.ToList();
        var values = json.Read<object[]>("FactorValues")!;

        // Values must hold at least as many entries as there are factors; each one is converted
        // back to the type Compute produced.
        Factors = factors.Select((x, y) => (x, DeserializeJsonValue(x, values[y]))).ToList();
    }
    private IComparable? DeserializeJsonValue(RankingFactor factor, object? value)
    {
        // A random factor's value is kept as read, without conversion; every other factor uses the
        // converter for its Metric.
        return factor.Randomize is true ? (IComparable?)value : MetricDeserializers[factor.Metric!.Value].Invoke(value);
    }

    /// <summary>
    /// Holds the scopes around the skater's position. Each constructor passes on to the one for the
    /// enclosing scope, so a race context also fills group, round, distance, division and
    /// competition. Event is set only by the Format constructor, and a race is not stored; Race
    /// looks it up in the round.
    /// </summary>
    private class Context
    {
        public Skater Skater { get; }
        public Competition? Competition { get; }
        public Format? Event { get; }
        public Division? Division { get; }
        public ProgressionDistance? Distance { get; }
        public ProgressionRound? Round { get; }
        public ProgressionGroup? Group { get; }
        /// <summary>
        /// The race of the skater's first result in the round, or null when there is no round or no
        /// result of his in it.
        /// </summary>
        public Race? Race => Round?.Results.FirstOrDefault(x => x.Skater == Skater)?.Race;

        public Context(Skater skater) => Skater = skater;
        public Context(Skater skater, Competition competition) : this(skater) => Competition = competition;
        public Context(Skater skater, Division division) : this(skater, division.Competition) => Division = division;
        public Context(Skater skater, Format @event) : this(skater, @event.Competition) => Event = @event;
        /// <summary>
        /// The distance's own division is reached through Division.Division, and that is also what
        /// the Division property holds.
        /// </summary>
        public Context(Skater skater, ProgressionDistance distance) : this(skater, distance.Division.Division) => (Distance, Division) = (distance, distance.Division.Division);
        public Context(Skater skater, ProgressionRound round) : this(skater, round.Distance) => Round = round;
        public Context(Skater skater, ProgressionGroup group) : this(skater, group.Round) => Group = group;
        public Context(Skater skater, ProgressionRace race) : this(skater, race.Group) { }

        /// <summary>
        /// Same skater, one round earlier; needs a Round.
        /// </summary>
        public Context Previous => new Context(Skater, Round.Previous);

        /// <summary>
        /// Returns the skater's results within the scope named by the level. AssertValid throws
        /// InvalidOperationException when the context lacks that scope, and National level always
        /// throws.
        /// </summary>
        public IEnumerable<RaceResult> GetResults(RankingLevel level)
        {
            switch (level)
            {
                case RankingLevel.National:
                    throw new NotSupportedException();
                case RankingLevel.Competition:
                    {
                        AssertValid(Competition, nameof(Competition));

                        // Only progression formats are searched at competition level.
                        return
                            Competition!.Formats.OfType<ProgressionFormat>()
                            .SelectMany(x => x.Races.SelectMany(x => x.Results))
                            .Where(x => x.Skater == Skater);
                    }

                case RankingLevel.Event:
                    {
                        AssertValid(Event, nameof(Event));

                        return Event!.Races.SelectMany(x => x.Results).Where(x => x.Skater == Skater);
                    }

                case RankingLevel.Distance:
                    {
                        AssertValid(Distance, nameof(Distance));

                        return Distance!.Rounds.SelectMany(x => x.Results).Where(x => x.Skater == Skater);
                    }

                case RankingLevel.Round:
                    {
                        AssertValid(Round, nameof(Round));

                        return Round!.Results.Where(x => x.Skater == Skater);
                    }

                case RankingLevel.Race:
                {
                    var race = Race;

                    // Without a current race, the skater's race from the furthest round he reached
                    // in the distance is used; the order puts his own results last and, among
                    // them, the highest round type last. Without any result of his in the distance
                    // another skater's race is taken, which gives him no results.
                    if (Race is null && Distance is not null)
                    {
                        race = Distance.AllResults.OrderBy(x => x.Skater == Skater).ThenBy(x => (x.Race as ProgressionRace)!.Group.Round.Type).Select(x => x.Race).LastOrDefault();
                    }

                    // Throws when there is neither a current race nor a distance that yields one.
                    AssertValid(race, nameof(Race));

                    return race!.Results.Where(x => x.Skater == Skater);
                }
            }

            throw new NotImplementedException(level.ToString());
        }

        /// <summary>
        /// All sanctions attached to his results at the level, flattened into one sequence.
        /// </summary>
        public IEnumerable<Sanction> GetSanctions(RankingLevel level) => GetResults(level).SelectMany(x => x.Sanctions);

        private void AssertValid(object? o, string name)
        {
            if (o is null)
            {
                throw new InvalidOperationException(name + " is unavailable in the current context");
            }
        }

        /// <summary>
        /// Earliest official time among his results, or one hour when none of them has an official
        /// time.
        /// </summary>
        public TimeSpan FastestTime(RankingLevel level) =>
            GetResults(level).ToList().Where(x => x.OfficialTime.HasValue).OrderBy(x => x.OfficialTime).FirstOrDefault()?.OfficialTime!.Value ??
            TimeSpan.FromHours(1);

        /// <summary>
        /// Adds his ranking points in each distinct distance he raced at this level, with null
        /// points counting as 0; a distance with 10 and another with 5 give 15. Returns null when
        /// he raced no progression race there, which CompareTo turns into 0.
        /// </summary>
        public decimal? TotalPoints(RankingLevel level)
        {
            var data = GetResults(level).Select(x => x.Race).OfType<ProgressionRace>().Select(x => x.Round.Distance).Distinct().Select(x => x.RankingBySkater.GetValueOrDefault(Skater).Points ?? 0).ToList();

            if (!data.Any())
            {
                return null;
            }

            return data.Sum();
        }
        /// <summary>
        /// Lowest finish place at the level, or null when there is none, which CompareTo treats as
        /// place 1000.
        /// </summary>
        public int? BestFinish(RankingLevel level)
        {
            var results = GetResults(level);
            var data = results.Where(x => x.FinishPlace.HasValue).ToList();

            if (!data.Any())
            {
                return null;
            }

            return data.Min(x => x.FinishPlace!.Value);
        }
        /// <summary>
        /// Sum of his finish places at the level, ignoring results without one; places 2 and 5 give
        /// 7, and no places give 0.
        /// </summary>
        public decimal CombinedDistance(RankingLevel level)
        {
            return GetResults(level).Where(x => x.FinishPlace.HasValue).Sum(x => x.FinishPlace!.Value);
        }
    }
}
