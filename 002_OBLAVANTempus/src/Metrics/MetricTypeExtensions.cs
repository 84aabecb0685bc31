/*
 * Gives metric types readable labels for display, as used by MetricSelector.ToString; a type
 * without an entry falls back to its enum name.
 */
namespace OBLAVAN.Tempus.Metrics {
  public static class MetricTypeExtensions {
    private static Dictionary<MetricType, string> DisplayStrings = new() {
      { MetricType.SeedTime, "Seed Time" },
      { MetricType.FinishTime, "Finish Time" },
      { MetricType.FinishPlace, "Finish Place" },
      { MetricType.OverallRank, "Overall Rank" },
      { MetricType.DistanceRank, "Distance Rank" },
      { MetricType.CombinedDistanceRank, "Combined Distance Rank" },
    };
    
    public static string ToDisplayString(
      this MetricType source
    ) => DisplayStrings.TryGetValue(source, out var result)
      ? result
      : source.ToString();
  }
}
