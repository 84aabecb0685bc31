using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// A metric of sanction codes: no sanction first, then by the code's Rank, lower first. Shown by
/// the code's abbreviation.
/// </summary>
public class SanctionMetric : SkaterMetric<SanctionCode?>
{
    private IReadOnlyCollection<SanctionCode?> _value;

    public override IReadOnlyCollection<SanctionCode?> Value => this._value;

    public SanctionMetric(IEnumerable<SanctionCode?> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        if (obj is not SanctionMetric s)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj?.GetType().Name}");
        }

        return Compare(this._value, s._value, CompareCodes);
    }

    private static int CompareCodes(SanctionCode? x, SanctionCode? y)
    {
        if (x == null || y == null)
        {
            // No sanction ranks before any sanction.
            return (x != null).CompareTo(y != null);
        }

        return x.Rank.CompareTo(y.Rank);
    }

    protected override string ToString(SanctionCode? value)
    {
        return value?.Abbreviation ?? NULL_ITEM;
    }

    /// <summary>
    /// The codes are written as objects, so a code already saved elsewhere in the file (the rules'
    /// sanctions) is written as a back-reference and reads back as the same instance.
    /// </summary>
    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<List<SanctionCode>>("Value") ?? new List<SanctionCode>();
    }
}
