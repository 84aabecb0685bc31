using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// A metric of virtual places (group letter, then finish place), compared item by item; a round
/// not raced comes last.
/// </summary>
public class PlaceMetric : SkaterMetric<VirtualPlace>
{
    private IReadOnlyCollection<VirtualPlace> _value;

    public override IReadOnlyCollection<VirtualPlace> Value => this._value;

    public PlaceMetric(IEnumerable<VirtualPlace> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        if (obj is not PlaceMetric p)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj?.GetType().Name}");
        }

        return Compare(this._value, p._value, (x, y) => x.CompareTo(y));
    }

    protected override string ToString(VirtualPlace value)
    {
        return value.IsEmpty ? NULL_ITEM : value.ToString();
    }

    /// <summary>
    /// The serializer writes primitives only, so the places are saved as two parallel arrays.
    /// </summary>
    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Group", this._value.Select(x => x.Group).ToArray());
        json.Write("Place", this._value.Select(x => x.Place).ToArray());
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        var groups = json.Read<char?[]>("Group") ?? Array.Empty<char?>();
        var places = json.Read<int?[]>("Place") ?? Array.Empty<int?>();

        this._value = groups.Zip(places, (g, p) => new VirtualPlace(g, p)).ToList();
    }
}
