using System;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// Comparison of nullable values as the metrics use it: null comes before any value.
/// </summary>
internal static class NullableComparisonExtensions
{
    public static int CompareTo<T>(this T? value, T? other)
        where T : struct
    {
        return Nullable.Compare(value, other);
    }
}
