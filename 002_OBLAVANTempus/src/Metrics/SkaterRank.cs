using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// A skater's place in a ranking, with the points it earns. A virtual rank (a non-starter) is
/// listed but shown without a rank and earns no points.
/// </summary>
public abstract class SkaterRank : ISerializable, IComparable<SkaterRank>
{
    public Skater Skater { get; protected set; }

    public int? Rank { get; set; }

    public decimal? Points { get; set; }

    public bool IsVirtual { get; set; }

    protected SkaterRank(Skater skater)
    {
        this.Skater = skater;
    }

    protected SkaterRank(Skater skater, int? rank, decimal? points) : this(skater)
    {
        this.Rank = rank;
        this.Points = points;
    }

    /// <summary>
    /// Orders by rank, lower first; an unranked skater comes after every ranked one.
    /// </summary>
    public int CompareTo(SkaterRank? other)
    {
        if (other == null)
        {
            return -1;
        }

        if (this.Rank.HasValue && other.Rank.HasValue)
        {
            return this.Rank.Value.CompareTo(other.Rank.Value);
        }

        return other.Rank.HasValue.CompareTo(this.Rank.HasValue);
    }

    /// <summary>
    /// Compares two factor lists factor by factor, the first difference deciding. A factor that
    /// trumps on either side (a card) decides even when equal, so the factors after it are not
    /// read. Factors beyond the shorter list are not compared.
    /// </summary>
    public static int Compare(List<SkaterMetric> a, List<SkaterMetric> b)
    {
        for (var i = 0; i < Math.Min(a.Count, b.Count); i++)
        {
            var result = a[i].CompareTo(b[i]);

            if (result != 0 || a[i].TrumpSubsequentMetrics || b[i].TrumpSubsequentMetrics)
            {
                return result;
            }
        }

        return 0;
    }

    public abstract void SerializeTo(JsonSerializer json);

    public abstract void Deserialize(JsonDeserializer json);
}
