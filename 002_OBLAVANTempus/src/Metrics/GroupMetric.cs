/*
 * Holds a skater's list of nullable group letters as a metric and shows null letters as NULL_ITEM.
 * Comparison and serialization work on the whole list.
 */
using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

class GroupMetric : SkaterMetric<char?>
{
    public IReadOnlyCollection<char?> _value;

    public override IReadOnlyCollection<char?> Value => this._value;

    public GroupMetric(IEnumerable<char?> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        // Comparing with anything other than a GroupMetric throws instead of returning an order.
        if (obj is not GroupMetric g)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj.GetType().Name}");
        }

        // Each pair of elements goes through the object overload of
        // StringComparer.InvariantCulture, and null elements are passed straight to it.
        return Compare(this._value, g._value, (a,b) => System.StringComparer.InvariantCulture.Compare(a, b));
    }

    protected override string ToString(char? value)
    {
        return value == null ? NULL_ITEM : value.ToString();
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<char?[]>("Value");
    }
}
