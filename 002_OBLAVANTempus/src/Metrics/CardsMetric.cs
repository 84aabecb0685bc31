/*
 * Wraps a skater's list of sanction cards as a comparable metric, copying the input once in the
 * constructor. Comparison and the trump flag read that list, and serialization writes it under the
 * key "Value" and reads it back as an array.
 */
using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

public class CardsMetric : SkaterMetric<SanctionCard?>
{
    public IReadOnlyCollection<SanctionCard?> _value;

    public override IReadOnlyCollection<SanctionCard?> Value => this._value;

    public CardsMetric(IEnumerable<SanctionCard?> value)
    {
        this._value = value.ToList();
    }

    /// <summary>
    /// True when any entry is a yellow or red card; null entries never count.
    /// </summary>
    public override bool TrumpSubsequentMetrics
    {
        get
        {
            return this.Value.Any(x => x is SanctionCard.Yellow or SanctionCard.Red);
        }
    }

    public override int CompareTo(object? obj)
    {
        if (obj is not CardsMetric cards)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj.GetType().Name}");
        }

        return Compare(this.Value, cards.Value, (x, y) => x.CompareTo(y));
    }

    /// <summary>
    /// Yellow gives "YC" and red gives "RC"; null or any other card falls back to NULL_ITEM.
    /// </summary>
    protected override string ToString(SanctionCard? value)
    {
        if (value == SanctionCard.Yellow)
        {
            return "YC";
        }

        if (value == SanctionCard.Red)
        {
            return "RC";
        }

        return NULL_ITEM;
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<SanctionCard?[]>("Value");
    }
}
