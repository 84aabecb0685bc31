using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Round = OBLAVAN.Tempus.Formats.Progression.Round;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// A metric of round types, the later round first (a finalist before a semi-finalist). A round not
/// raced comes last. Shown by the round's shorthand name.
/// </summary>
public class RoundMetric : SkaterMetric<Round?>
{
    private IReadOnlyCollection<Round?> _value;

    public override IReadOnlyCollection<Round?> Value => this._value;

    public RoundMetric(IEnumerable<Round?> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        if (obj is not RoundMetric r)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj?.GetType().Name}");
        }

        // The negation puts the higher round type first; null, smaller than any round, goes last.
        return Compare(this._value, r._value, (x, y) => -x.CompareTo(y));
    }

    protected override string ToString(Round? value)
    {
        return value == null ? NULL_ITEM : value.Value.ToShorthand();
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<Round?[]>("Value") ?? Array.Empty<Round?>();
    }
}
