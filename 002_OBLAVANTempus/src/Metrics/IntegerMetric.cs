/*
 * Holds a skater's list of nullable integers as a metric, copied once at construction. It is
 * ordered by an ascending element comparison, so smaller values order first, unlike
 * DecimalMetric's reversed order.
 */
using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

class IntegerMetric : SkaterMetric<int?>
{
    private IReadOnlyCollection<int?> _value;

    public override IReadOnlyCollection<int?> Value => this._value;

    public IntegerMetric(IEnumerable<int?> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        // Comparing with anything other than an IntegerMetric throws instead of returning an
        // order.
        if (obj is not IntegerMetric i)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj.GetType().Name}");
        }

        return Compare(this._value, i._value, (x, y) => x.CompareTo(y));
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<int?[]>("Value");
    }
}
