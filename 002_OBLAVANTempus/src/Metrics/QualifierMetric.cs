/*
 * Ranks skaters by how they qualified in each round. Order turns each value into a fixed number,
 * the base Compare walks the two lists round by round, and the list is saved as one array.
 */
using OBLAVAN.Tempus.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// A metric of how skaters qualified, in the order of the version-3 qualifier metric: Direct,
/// Advanced, Extra, None. A round not raced (null) comes after None.
/// </summary>
public class QualifierMetric : SkaterMetric<QualificationType?>
{
    private IReadOnlyCollection<QualificationType?> _value;

    public override IReadOnlyCollection<QualificationType?> Value => this._value;

    public QualifierMetric(IEnumerable<QualificationType?> value)
    {
        this._value = value.ToList();
    }

    public override int CompareTo(object? obj)
    {
        if (obj is not QualifierMetric q)
        {
            throw new Exception($"Cannot compare metric {this.GetType().Name} to {obj?.GetType().Name}");
        }

        // Example: Direct against Extra is 0 against 2, so Direct ranks first; a round missing
        // from the shorter list reads as null, which is 4.
        return Compare(this._value, q._value, (x, y) => Order(x).CompareTo(Order(y)));
    }

    private static int Order(QualificationType? value)
    {
        return value switch
        {
            QualificationType.Direct => 0,
            QualificationType.Advanced => 1,
            QualificationType.Extra => 2,
            QualificationType.None => 3,
            _ => 4,
        };
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        // An absent array reads back as an empty list.
        this._value = json.Read<QualificationType?[]>("Value") ?? Array.Empty<QualificationType?>();
    }
}
