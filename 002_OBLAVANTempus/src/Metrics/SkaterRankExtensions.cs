/*
 * Reorders skaters or race results by the ranks that ComputedSkaterRank.Compute gives their
 * skaters, looking each one up in a dictionary keyed by skater.
 */
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Metrics;

public static class SkaterRankExtensions
{
    public static IEnumerable<Skater> OrderBy(this IEnumerable<Skater> skaters, IEnumerable<MetricSelector> selectors, SelectorContext context)
    {
        // ToDictionary throws if the same skater appears twice, and the skaters sequence is
        // enumerated again by the ordering below.
        var ranking = ComputedSkaterRank.Compute(skaters, selectors, context).ToDictionary(x => x.Skater);

        return skaters.OrderBy(x => ranking[x]);
    }

    public static IEnumerable<RaceResult> OrderBy(this IEnumerable<RaceResult> results, IEnumerable<MetricSelector> selectors, SelectorContext context)
    {
        var skaters = results.Select(x => x.Skater);
        var ranking = ComputedSkaterRank.Compute(skaters, selectors, context).ToDictionary(x => x.Skater);

        return results.OrderBy(x => ranking[x.Skater]);
    }
}
