using OBLAVAN.Tempus.Formats.Progression;
using System;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// A skater's place across the groups of a round: group letter first, then finish place, so every
/// A place comes before B1. The default value (no group, no place) stands for a round not raced
/// and comes after every place. Shown like A3.
/// </summary>
public readonly struct VirtualPlace : IComparable<VirtualPlace>, IComparable, IEquatable<VirtualPlace>
{
    public char? Group { get; }

    public int? Place { get; }

    public VirtualPlace(char? group, int? place)
    {
        this.Group = group;
        this.Place = place;
    }

    /// <summary>
    /// A null result (the skater did not race the round) gives the default value.
    /// </summary>
    public VirtualPlace(RaceResult? result)
        : this((result?.Race as ProgressionRace)?.Group?.Letter, result?.FinishPlace)
    {
    }

    public bool IsEmpty => this.Group == null && this.Place == null;

    /// <summary>
    /// A missing group or place comes after any present one.
    /// </summary>
    public int CompareTo(VirtualPlace other)
    {
        var result = SkaterMetric.CompareMissingLast(this.Group, other.Group);

        return result != 0 ? result : SkaterMetric.CompareMissingLast(this.Place, other.Place);
    }

    public int CompareTo(object? obj)
    {
        if (obj is not VirtualPlace place)
        {
            throw new ArgumentException($"Cannot compare {nameof(VirtualPlace)} to {obj?.GetType().Name}", nameof(obj));
        }

        return this.CompareTo(place);
    }

    public bool Equals(VirtualPlace other)
    {
        return this.Group == other.Group && this.Place == other.Place;
    }

    public override bool Equals(object? obj)
    {
        return obj is VirtualPlace place && this.Equals(place);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(this.Group, this.Place);
    }

    public override string ToString()
    {
        return $"{this.Group}{this.Place}";
    }
}
