/*
 * Holds a skater's list of nullable decimals as a metric. Two such metrics are ordered by a
 * negated element comparison, so larger values order before smaller ones, the opposite of
 * IntegerMetric.
 */
using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

class DecimalMetric : SkaterMetric<decimal?>
{
    private IReadOnlyCollection<decimal?> _value;

    public override IReadOnlyCollection<decimal?> Value => this._value;

    public DecimalMetric(IEnumerable<decimal?> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        // Only another DecimalMetric can be compared; any other object throws.
        if (obj is not DecimalMetric d)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj.GetType().Name}");
        }

        return Compare(this.Value, d.Value, (x, y) => -x.CompareTo(y));
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<decimal?[]>("Value");
    }
}
