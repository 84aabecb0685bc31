/*
 * Builds a ranking of skaters by running each metric selector on each skater, sorting by the
 * resulting metric lists, and giving tied skaters the same rank. The two Compute overloads differ
 * only in whether all skaters share one selector list or each skater has its own. Each rank keeps
 * its metric values in Factors, which are written and read by key alongside skater, rank and
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Metrics;

public class ComputedSkaterRank : SkaterRank, IComparable<ComputedSkaterRank>
{
    public static IEnumerable<ComputedSkaterRank> Compute(IEnumerable<Skater> skaters, IEnumerable<MetricSelector> metrics, SelectorContext context)
    {
        var rankings = skaters.Select(x => new ComputedSkaterRank(x, metrics.Select(y => y.Execute(x, context))))
            .ToList();

        // List.Sort is not stable, so skaters with equal factors may come out in any order
        // relative to the input; they still share a rank in the loop below.
        rankings.Sort((a, b) => Compare(a.Factors, b.Factors));

        if (!rankings.Any())
        {
            return Enumerable.Empty<ComputedSkaterRank>();
        }

        rankings.First().Rank = 1;

        for (var i = 1; i < rankings.Count; i++)
        {
            // A skater whose factors equal those of the one before takes that rank; otherwise the
            // rank is its 1-based position. For example, factors A, A, B give ranks 1, 1, 3.
            rankings[i].Rank = Compare(rankings[i].Factors, rankings[i - 1].Factors) == 0 ? rankings[i - 1].Rank : i + 1;
        }

        return rankings;
    }

    public static IEnumerable<ComputedSkaterRank> Compute(Dictionary<Skater, IEnumerable<MetricSelector>> skaters, SelectorContext context)
    {
        var rankings = skaters.Select(x => new ComputedSkaterRank(x.Key, x.Value.Select(y => y.Execute(x.Key, context))))
            .ToList();

        rankings.Sort((a, b) => Compare(a.Factors, b.Factors));

        if (!rankings.Any())
        {
            return Enumerable.Empty<ComputedSkaterRank>();
        }

        rankings.First().Rank = 1;

        for (var i = 1; i < rankings.Count; i++)
        {
            rankings[i].Rank = Compare(rankings[i].Factors, rankings[i - 1].Factors) == 0 ? rankings[i - 1].Rank : i + 1;
        }

        return rankings;
    }

    public List<SkaterMetric> Factors { get; private set; }

    private ComputedSkaterRank(Skater skater, IEnumerable<SkaterMetric> factors) : base(skater)
    {
        this.Factors = factors.ToList();
    }
    private ComputedSkaterRank(Skater skater, IEnumerable<SkaterMetric> factors, int? rank, decimal? points = null) : base(skater, rank, points)
    {
        this.Factors = factors.ToList();
    }

    /// <summary>
    /// Copies the factor list into a new list but keeps the same metric objects.
    /// </summary>
    public ComputedSkaterRank Clone()
    {
        return new ComputedSkaterRank(this.Skater, this.Factors, this.Rank, this.Points);
    }

    public override string ToString()
    {
        return $"#{this.Rank}: {this.Skater}";
    }

    public override void SerializeTo(JsonSerializer json)
    {
        json.Write("Skater", this.Skater);
        json.Write("Rank", this.Rank);
        json.Write("Points", this.Points);
        json.Write("Factors", this.Factors);
    }
    public override void Deserialize(JsonDeserializer json)
    {
        this.Skater = json.Read<Skater>("Skater");
        this.Rank = json.Read<int?>("Rank");
        this.Points = json.Read<decimal?>("Points");
        this.Factors = json.Read<List<SkaterMetric>>("Factors");
    }

    public int CompareTo(ComputedSkaterRank other) => base.CompareTo(other);
}
