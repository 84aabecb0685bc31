using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// A metric of times, faster first. A missing time comes after every time. Shown as m:ss.fff.
/// </summary>
public class TimeMetric : SkaterMetric<TimeSpan?>
{
    private IReadOnlyCollection<TimeSpan?> _value;

    public override IReadOnlyCollection<TimeSpan?> Value => this._value;

    public TimeMetric(IEnumerable<TimeSpan?> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        if (obj is not TimeMetric t)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj?.GetType().Name}");
        }

        return Compare(this._value, t._value, CompareMissingLast);
    }

    /// <summary>
    /// Minutes are not capped at an hour: 65 minutes show as 65:00.000.
    /// </summary>
    protected override string ToString(TimeSpan? value)
    {
        if (value == null)
        {
            return NULL_ITEM;
        }

        return $"{(int)value.Value.TotalMinutes}:{value.Value.ToString(@"ss\.fff")}";
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<TimeSpan?[]>("Value") ?? Array.Empty<TimeSpan?>();
    }
}
