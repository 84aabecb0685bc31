/*
 * Maps the legacy v3 ranking setup onto the newer metric selector types. RankingFactor reads and
 * writes its six nullable fields through ISerializable and checks them right after reading. Each
 * Upgrade method converts one legacy enum or factor into its metric equivalent and throws on
 * values it does not map. Some distinct legacy values collapse onto one metric value.
 */
using System;
using System.Linq;
using Spin.Pillars;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.IO.v3;

public static class RankingAggregateExtensions
{
  /// <summary>
  /// Composite has no metric counterpart and becomes Last.
  /// </summary>
  public static MetricAggregate Upgrade(this RankingAggregate source) => source switch {
    RankingAggregate.Last => MetricAggregate.Last,
    RankingAggregate.Composite => MetricAggregate.Last,
    RankingAggregate.Best => MetricAggregate.Best,
    _ => throw new NotImplementedException(source.ToString())
  };
}
public class RankingFactor : ISerializable
{
  /// <summary>
  /// One shared instance is returned to every caller. Clone gives an independent copy.
  /// </summary>
  public static RankingFactor Random { get; } = new RankingFactor { Randomize = true };
  public RankingFactor()
  { }
  public RankingFactor(RankingLevel level, RankingMetric metric)
  {
    Level = level;
    Metric = metric;
  }

  public RankingLevel? Level { get; set; }
  public RankingMetric? Metric { get; set; }
  public RankingAggregate? Aggregate { get; set; }
  public int? Distance { get; set; }
  public bool? Randomize { get; set; }
  public bool? Previous { get; set; }

  private void Validate()
  {
    // Level and Metric are needed only when Randomize has no value. Any explicit Randomize value,
    // false included, skips this check.
    if(!Randomize.HasValue && !(Metric.HasValue && Level.HasValue))
    {
      throw new Exception("Metric and Level must be specified if Randomize is not set to true");
    }
    // Composite throws only when Level is not Distance and Metric is also not Place. Either one
    // alone lets it through.
    if(Aggregate == RankingAggregate.Composite && ((Level != RankingLevel.Distance) && Metric != RankingMetric.Place))
    {
      throw new Exception("A composite aggregation is only valid on distance placement");
    }
  }

  public RankingFactor Clone() => new()
  {
    Level = Level,
    Metric = Metric,
    Aggregate = Aggregate,
    Distance = Distance,
    Randomize = Randomize,
    Previous = Previous
  };
  public override string ToString()
  {
    // A null nullable boxes to null, so the Where drops unset fields. For example, "Distance 500
    // Place Best".
    return (Randomize != true)
      ? (string.Join(' ', new object[] { Level, Distance, Metric, Aggregate }.Where(x => x != null)))
      : "Random";
  }
  public string ToString(object value)
  {
    if (value is TimeSpan time)
    {
      return time.ToSkateResult();
    }
    // Time values use the skate result format. Null gives an empty string.
    return value?.ToString() ?? string.Empty;
  }
  void ISerializable.Deserialize(JsonDeserializer json)
  {
    Level = json.Read<RankingLevel?>(nameof(Level));
    Metric = json.Read<RankingMetric?>(nameof(Metric));
    Aggregate = json.Read<RankingAggregate?>(nameof(Aggregate));
    Distance = json.Read<int?>(nameof(Distance));
    Randomize = json.Read<bool?>(nameof(Randomize));
    Previous = json.Read<bool?>(nameof(Previous));
    // All six fields are assigned before validation, so a failing read leaves the instance
    // half-populated when the exception propagates.
    Validate();
  }
  void ISerializable.SerializeTo(JsonSerializer json)
  {
    json.Write(nameof(Level), Level);
    json.Write(nameof(Metric), Metric);
    json.Write(nameof(Aggregate), Aggregate);
    json.Write(nameof(Distance), Distance);
    json.Write(nameof(Randomize), Randomize);
    json.Write(nameof(Previous), Previous);
  }

  public MetricSelector Upgrade()
  {
    var metric = new MetricSelector
    {
      Level = Level?.Upgrade(),
      Metric = Metric?.Upgrade(),
      Aggregate = Aggregate?.Upgrade(),
      Distance = Distance.ToString(),
      Randomize = Randomize,
      Previous = Previous
    };
    // The generic level mapping sends National to Distance, but National is supported only with
    // Time, which becomes the seed time rather than the finish time. Any other metric, including
    // none, throws.
    if(Level == RankingLevel.National)
    {
      if(Metric == RankingMetric.Time)
      {
        metric.Level = MetricLevel.Distance;
        metric.Metric = MetricType.SeedTime;
      }
      else
      {
        throw new NotSupportedException();
      }
    }
    return metric;
  }
}
public static class RankingLevelExtensions
{
  /// <summary>
  /// Race and Round both map to Round, and Event and Competition both map to Division, so these
  /// pairs cannot be told apart after upgrading.
  /// </summary>
  public static MetricLevel Upgrade(this RankingLevel source) => source switch
  {
    RankingLevel.Race => MetricLevel.Round,
    RankingLevel.Round => MetricLevel.Round,
    RankingLevel.Distance => MetricLevel.Distance,
    RankingLevel.Event => MetricLevel.Division,
    RankingLevel.Competition => MetricLevel.Division,
    RankingLevel.National => MetricLevel.Distance,
    _ => throw new NotImplementedException(source.ToString())
  };
}
public static class RankingMetricExtensions
{
  /// <summary>
  /// Block becomes Group, and Place and Time become the finish-based types.
  /// </summary>
  public static MetricType Upgrade(this RankingMetric source) => source switch
  {
    RankingMetric.Qualifier => MetricType.Qualifier,
    RankingMetric.Sanction => MetricType.Sanction,
    RankingMetric.Block => MetricType.Group,
    RankingMetric.Place => MetricType.FinishPlace,
    RankingMetric.Points => MetricType.Points,
    RankingMetric.Time => MetricType.FinishTime,
    _ => throw new NotImplementedException(source.ToString())
  };
}
