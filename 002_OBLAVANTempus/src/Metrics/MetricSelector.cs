/*
 * Turns a stored selection into a SkaterMetric for one skater; the selection is a level, a metric
 * type, an aggregate, an optional distance filter and a random flag. Execute reads one value per
 * round or per distance through the SelectorContext. A Create overload then aggregates those
 * values, with AggregateItems for the TimeSpan, int and decimal types and AggregateSimple for the
 * rest, reverses them and wraps them in the matching metric class. The same settings produce the
 * ToString label and the JSON form, and loading runs Validate, so an incomplete selection throws.
 */
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.FinishLynx;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.IO;
using Round = OBLAVAN.Tempus.Formats.Progression.Round;

namespace OBLAVAN.Tempus.Metrics {
  public class MetricSelector : ISerializable {
    /// <summary>
    /// Shared instance whose Execute returns DoubleMetric.FromRandom instead of reading any
    /// results.
    /// </summary>
    public static MetricSelector Random { get; } = new MetricSelector {
      Randomize = true,
    };
    
    public MetricLevel? Level { get; set; }
    public MetricType? Metric { get; set; }
    public MetricAggregate? Aggregate { get; set; }

    public string? Distance { get; set; }
    private bool HasDistanceFilter
      => !string.IsNullOrWhiteSpace(Distance);

    public bool? Randomize { get; set; }

    public bool? Previous { get; set; }
    
    /// <summary>
    /// Leaves every setting null; Clone and the Random instance start from here.
    /// </summary>
    internal MetricSelector() {
      // This constructor intentionally left blank
    }
    
    public MetricSelector(
      MetricLevel level,
      MetricType metric,
      MetricAggregate aggregate
    ) : this(level, metric) {
      Aggregate = aggregate;
    }

    /// <summary>
    /// Sanction and Qualifier keep a null Aggregate, so their values pass through AggregateSimple
    /// unchanged; every other metric defaults to Best, which takes the minimum value.
    /// </summary>
    public MetricSelector(
      MetricLevel level,
      MetricType metric
    ) {
      Level = level;
      Metric = metric;

      switch (metric) {
        case MetricType.Sanction:
        case MetricType.Qualifier:
          break;
        
        default:
          Aggregate = MetricAggregate.Best;
          break;
      }
    }

    /// <summary>
    /// Passes when Randomize has any value, even false. It also passes for OverallRank,
    /// DistanceRank or SeedTime, which Execute resolves through Level.GetValueOrDefault, or when
    /// both Metric and Level are set; anything else throws.
    /// </summary>
    private void Validate() {
      if (!Randomize.HasValue
        && Metric != MetricType.OverallRank
        && Metric != MetricType.DistanceRank
        && Metric != MetricType.SeedTime
        && (!Metric.HasValue || !Level.HasValue)
      ) {
        throw new Exception("Metric and Level must be specified if Randomize is not set to true");
      }
    }

    public MetricSelector Clone()
      => new() {
        Level = Level,
        Metric = Metric,
        Aggregate = Aggregate,
        Distance = Distance,
        Randomize = Randomize,
        Previous = Previous
      };

    /// <summary>
    /// Builds the label from the parts that are set; for example Best, FinishTime and Distance
    /// "500" give "Best Finish Time in &lt;level&gt; (500 Meters)", while a non-numeric Distance
    /// gets the word Distance instead of Meters.
    /// </summary>
    public override string ToString() {
      if (Randomize == true) {
        return "Random";
      }

      var result = Level.HasValue
        ? $"{Metric?.ToDisplayString()} in {Level}"
        : Metric?.ToDisplayString();

      if (Aggregate != null) {
        result = $"{(Aggregate == MetricAggregate.Sum ? "Sum of" : Aggregate.ToString())} {result}";
      }
      
      if (!string.IsNullOrWhiteSpace(Distance)) {
        if (int.TryParse(Distance, out var meters)) {
          result += $" ({Distance} Meters)";
        } else {
          result += $" ({Distance} Distance)";
        }
      }

      return result;
    }

    //---------------------- AGGREGATE STUFF ------------------------
    private IEnumerable<TimeSpan?> AggregateItems(IEnumerable<TimeSpan?> source) {
      // Sum adds the ticks of the non-null entries into one element, so 1:00, null and 0:58 give
      // 1:58; if every entry is null the result is a single null rather than zero, and other
      // aggregates go to AggregateSimple.
      if (Aggregate == MetricAggregate.Sum) {
        return source.Where(x => x.HasValue).Any()
          ? new TimeSpan?[] { TimeSpan.FromTicks(source.Where(x => x.HasValue).Sum(x => x!.Value.Ticks)) }
          : new TimeSpan?[] { null };
      } else {
        return AggregateSimple(source);
      }
    }
    
    private IEnumerable<decimal?> AggregateItems(IEnumerable<decimal?> source) {
      // Same Sum rule as the TimeSpan overload: nulls are skipped and an all-null input yields one
      // null.
      if (Aggregate == MetricAggregate.Sum) {
        return source.Where(x => x.HasValue).Any()
          ? new decimal?[] { source.Where(x => x.HasValue).Sum(x => x!.Value) }
          : new decimal?[] { null };
      } else {
        return AggregateSimple(source);
      }
    }
    
    private IEnumerable<int?> AggregateItems(IEnumerable<int?> source) {
      // Same Sum rule again; an all-null input yields one null, not 0.
      if (Aggregate == MetricAggregate.Sum) {
        return source.Where(x => x.HasValue).Any()
          ? new int?[] { source.Where(x => x.HasValue).Sum(x => x!.Value) }
          : new int?[] { null };
      } else {
        return AggregateSimple(source);
      }
    }

    /// <summary>
    /// Returns the sequence untouched for no aggregate, LookBack or empty input. All reverses it,
    /// and Create's own Reverse then restores the original order. Every other supported aggregate
    /// collapses the sequence to one element, and unknown aggregates throw.
    /// </summary>
    private IEnumerable<T> AggregateSimple<T>(IEnumerable<T> source) {
      if (Aggregate == null 
        || Aggregate == MetricAggregate.LookBack
        || !source.Any()
      ) {
        return source;
      }
      
      if (Aggregate == MetricAggregate.All) {
        return source.Reverse();
      } else if (Aggregate == MetricAggregate.Last) {
        // Last skips default values (null for nullable types) and takes the final remaining one;
        // Previous takes the final entry even when it is null.
        return new T?[] { source.Where(x => !EqualityComparer<T>.Default.Equals(x,default(T))).LastOrDefault() };
      } else if (Aggregate == MetricAggregate.Previous) {
        return new T?[] { source.LastOrDefault() };
      } else if (Aggregate == MetricAggregate.Best || Aggregate == MetricAggregate.Min) {
        return new T?[] { source.Min() };
      } else if (Aggregate == MetricAggregate.Max) {
        return new T?[] { source.Max() };
      } else {
        throw new NotSupportedException(Aggregate.ToString());
      }
    }

    //---------------------- METRIC STUFF ------------------------
    private SkaterMetric Create(IEnumerable<SanctionCode?> value) 
      => new SanctionMetric(value.Reverse());

    /// <summary>
    /// Every overload reverses after aggregating; the sanction overload above skips aggregation
    /// because the Sanction case aggregates the results before mapping them.
    /// </summary>
    private SkaterMetric Create(IEnumerable<QualificationType?> value) 
      => new QualifierMetric(AggregateSimple(value).Reverse());

    private SkaterMetric Create(IEnumerable<SanctionCard?> value) 
      => new CardsMetric(AggregateSimple(value).Reverse());

    private SkaterMetric Create(IEnumerable<Round?> value)
      => new RoundMetric(AggregateSimple(value).Reverse());

    /// <summary>
    /// TimeSpan, int and decimal values go through AggregateItems so that Sum is available; the
    /// other types only support AggregateSimple.
    /// </summary>
    private SkaterMetric Create(IEnumerable<TimeSpan?> value) 
      => new TimeMetric(AggregateItems(value).Reverse());
    
    private SkaterMetric Create(IEnumerable<int?> value) 
      => new IntegerMetric(AggregateItems(value).Reverse());

    private SkaterMetric Create(IEnumerable<VirtualPlace> value)
      => new PlaceMetric(AggregateSimple(value).Reverse());

    private SkaterMetric Create(IEnumerable<char?> value)
      => new GroupMetric(AggregateSimple(value).Reverse());

    private SkaterMetric Create(IEnumerable<decimal?> value)
      => new DecimalMetric(AggregateItems(value).Reverse());

    /// <summary>
    /// Needs Level set; with a Distance filter, only rounds belonging to matching raced distances
    /// are searched.
    /// </summary>
    private IEnumerable<RaceResult> FindResults(Skater skater, SelectorContext context)
      => HasDistanceFilter
        ? GetResults(context, skater, Level!.Value, context.FindDistances(Distance!, true, Level!.Value))
        : GetResults(context, skater, Level!.Value);

    /// <summary>
    /// Yields one entry per round at the level, null where the skater has no result; for the round
    /// of the race in context, that race's own results are read instead of the round's.
    /// </summary>
    public IEnumerable<RaceResult> GetResults(
      SelectorContext context,
      Skater skater,
      MetricLevel level
    ) => context.GetRounds(level)
      .Select(x => (x == context.Race?.Round ? context.Race.Results : x.Results).FirstOrDefault(y => y.Skater == skater)!);

    /// <summary>
    /// Unlike the overload above, this always reads the round's own results, even for the round of
    /// the race in context.
    /// </summary>
    public IEnumerable<RaceResult> GetResults(
      SelectorContext context,
      Skater skater,
      MetricLevel level,
      IEnumerable<ProgressionDistance> filter
    ) => context.GetRounds(level)
      .Where(x => filter.Contains(x.Distance))
      .Select(x => x.Results.FirstOrDefault(y => y.Skater == skater)!);

    public SkaterMetric Execute(
      Skater skater, 
      SelectorContext context
    ) {
      // Level.GetValueOrDefault lets SeedTime and the two rank metrics run without a Level, which
      // is why Validate lets them through.
      IEnumerable<ProgressionDistance> FindDistances(bool raced)
        => context.FindDistances(Distance!, raced, Level.GetValueOrDefault());

      if (Randomize == true) {
        return DoubleMetric.FromRandom();
      } 

      if (Metric != null) {
        switch (Metric) {
          // One seed time per distinct distance length, falling back to the general seed time when
          // none is recorded for those meters.
          case MetricType.SeedTime: {
            return Create(
              FindDistances(false)
                .Select(x => x.Meters)
                .Distinct()
                .Select(x => skater.SeedTimes.TryGetValue(x, out var y) ? y : skater.GeneralSeedTime)
            );
          }

          case MetricType.FinishTime: {
            return Create(
              FindResults(skater, context)
                .Select(x => x?.OfficialTime)
            );
          }

          // Distinct collapses several rounds of one distance to a single points value, so Sum
          // counts each distance once.
          case MetricType.Points: {
            return Create(
              FindResults(skater, context)
                .Select(x => x?.Race)
                .OfType<ProgressionRace>()
                .Select(x => x.Group.Round.Distance)
                .Distinct()
                .Select(x => x.RankingBySkater.TryGetValue(skater, out var y) ? y.Points : null)
            );
          }

          case MetricType.Place: {
            return Create(
              FindResults(skater, context)
                .Select(x => new VirtualPlace(x))
            );
          }

          case MetricType.FinishPlace: {
            return Create(
              FindResults(skater, context)
                .Select(x => x?.FinishPlace)
            );
          }

          // The cast requires each found result's race to be a ProgressionRace; any other race
          // type throws InvalidCastException.
          case MetricType.Round: {
            return Create(
              FindResults(skater, context)
                .Select(x => x != null ? ((ProgressionRace)x.Race).Group.Round.Type : (Round?) null)
            );
          }

          case MetricType.Group: {
            return Create(
              FindResults(skater, context)
                .Select(x => x != null ? ((ProgressionRace)x.Race).Group.Letter : (char?)null)
            );
          }
          
          case MetricType.Qualifier: {
            return Create(
              FindResults(skater, context)
                .Select(x => x != null ? x.QualificationType : (QualificationType?)null)
            );
          }

          case MetricType.Card: {
            return Create(
              FindResults(skater, context)
                .Select(x => x?.Sanctions.FirstOrDefault()?.Code.ToCard())
            );
          }
          
          // A single 1 when the skater has a DNS sanction in the first round of the context
          // distance, otherwise a single 0.
          case MetricType.DnsFirstRound: {
            return Create(context.Distance.Rounds.First().Results.Any(x => x.Skater == skater && x.Sanctions.Any(y => y.Code.Abbreviation == "DNS")) 
              ? new int?[] { 1 } 
              : new int?[] { 0 });
          }

          // Results are aggregated first; each remaining result then maps to its sanction code
          // with the lowest Rank.
          case MetricType.Sanction: {
            return Create(
              AggregateSimple(FindResults(skater, context))
                .Select(x => x?.Sanctions.Select(a => a.Code).OrderBy(b => b.Rank).FirstOrDefault())
            );
          }

          // One rank per matching raced distance, null where the skater has no overall ranking.
          case MetricType.OverallRank: {
            return Create(
              FindDistances(true)
                .Select(x => x.Division.OverallRankingBySkater.GetValueOrDefault(skater)?.Rank));
          }

          case MetricType.DistanceRank: {
            return Create(
              FindDistances(true)
                .Select(x => x.RankingBySkater.GetValueOrDefault(skater)?.Rank));
          }

          // Takes distances in first-seen order that have a combined ranking and reverses them
          // here; AggregateItems therefore sees them last to first, and Create reverses them back.
          case MetricType.CombinedDistanceRank: {
            return Create(
              GetDistinctOrderedDistances(context.Division)
                .Where(x => context.Division.CombinedDistanceRanking.ContainsKey(x))
                .Select(x => context.Division.CombinedDistanceRanking[x]
                  .FirstOrDefault(y => y.Skater == skater)?.Rank)
                .Reverse());
          }
        }
      }
      // Reached when Metric is null or has no case above.
      throw new NotImplementedException(Metric.ToString());
    }

    /// <summary>
    /// Yields each meters value once, in division order; for example 500, 1000, 500 gives 500,
    /// 1000.
    /// </summary>
    private IEnumerable<int> GetDistinctOrderedDistances(ProgressionDivision division) {
      var distances = new HashSet<int>();
      foreach (var x in division.Distances) {
        if (!distances.Contains(x.Meters)) {
          distances.Add(x.Meters);
          yield return x.Meters;
        }
      }
    }

    /// <summary>
    /// Writes each setting under its property name, the same keys Deserialize reads back.
    /// </summary>
    void ISerializable.SerializeTo(JsonSerializer json) {
      json.Write(nameof(Level), Level);
      json.Write(nameof(Metric), Metric);
      json.Write(nameof(Aggregate), Aggregate);
      json.Write(nameof(Distance), Distance);
      json.Write(nameof(Randomize), Randomize);
      json.Write(nameof(Previous), Previous);
    }

    /// <summary>
    /// Validate runs only after every field is read, so a stored selection lacking Metric or Level
    /// throws on load.
    /// </summary>
    void ISerializable.Deserialize(JsonDeserializer json) {
      Level = json.Read<MetricLevel?>(nameof(Level));
      Metric = json.Read<MetricType?>(nameof(Metric));
      Aggregate = json.Read<MetricAggregate?>(nameof(Aggregate));
      Distance = json.Read<string?>(nameof(Distance));
      Randomize = json.Read<bool?>(nameof(Randomize));
      Previous = json.Read<bool?>(nameof(Previous));
      Validate();
    }
  }
}
