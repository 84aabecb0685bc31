using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// One ranking factor of a skater. Metrics sort ascending: the skater ranked first compares lowest.
/// Saved with its runtime type, so each metric reads back as its own class.
/// </summary>
public abstract class SkaterMetric : ISerializable, IComparable
{
    /// <summary>
    /// The text shown in reports for a missing value.
    /// </summary>
    protected const string NULL_ITEM = "-";

    /// <summary>
    /// The values as shown in reports, separated by commas.
    /// </summary>
    public abstract string Text { get; }

    /// <summary>
    /// When true on either side, the comparison of this factor is final, even when equal.
    /// </summary>
    public virtual bool TrumpSubsequentMetrics => false;

    public abstract int CompareTo(object? obj);

    /// <summary>
    /// Compares two value lists item by item; the first difference decides. A list shorter than
    /// the other is read as null (the default value) for its missing items.
    /// </summary>
    protected static int Compare<T>(IEnumerable<T>? a, IEnumerable<T>? b, Func<T, T, int> comparer)
    {
        var left = a?.ToList() ?? new List<T>();
        var right = b?.ToList() ?? new List<T>();

        for (var i = 0; i < Math.Max(left.Count, right.Count); i++)
        {
            var result = comparer(i < left.Count ? left[i] : default!, i < right.Count ? right[i] : default!);

            if (result != 0)
            {
                return result;
            }
        }

        return 0;
    }

    /// <summary>
    /// Compares two optional values; a missing value comes after any present one.
    /// </summary>
    internal static int CompareMissingLast<T>(T? x, T? y)
        where T : struct, IComparable<T>
    {
        if (x.HasValue && y.HasValue)
        {
            return x.Value.CompareTo(y.Value);
        }

        return y.HasValue.CompareTo(x.HasValue);
    }

    protected abstract void SerializeValue(JsonSerializer json);

    protected abstract void DeserializeValue(JsonDeserializer json);

    void ISerializable.SerializeTo(JsonSerializer json)
    {
        this.SerializeValue(json);
    }

    void ISerializable.Deserialize(JsonDeserializer json)
    {
        this.DeserializeValue(json);
    }
}

/// <summary>
/// A metric holding a list of values of one type, in round order.
/// </summary>
public abstract class SkaterMetric<T> : SkaterMetric
{
    public abstract IReadOnlyCollection<T> Value { get; }

    public override string Text => string.Join(", ", (this.Value ?? Array.Empty<T>()).Select(x => this.ToString(x)));

    /// <summary>
    /// The text of one value; a null value shows as the null marker.
    /// </summary>
    protected virtual string ToString(T value)
    {
        return value?.ToString() ?? NULL_ITEM;
    }
}
