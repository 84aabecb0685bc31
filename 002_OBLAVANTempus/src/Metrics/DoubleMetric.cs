/*
 * Holds exactly one double as a metric and compares it ascending by that value; FromRandom fills
 * it from Env.Random.Next().
 */
using OBLAVAN.Tempus.IO;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

class DoubleMetric : SkaterMetric<double>
{
    public IReadOnlyCollection<double> _value;

    public static DoubleMetric FromRandom()
    {
        return new DoubleMetric(Env.Random.Next());
    }

    public override IReadOnlyCollection<double> Value => this._value;

    public DoubleMetric(double value)
    {
        this._value = new[] { value };
    }

    public override int CompareTo(object? obj)
    {
        if (obj is not DoubleMetric d)
        {
            // Unlike the other metrics, a mismatched type does not throw; it returns -1, which
            // orders this metric first.
            return -1;
        }

        return this._value.First().CompareTo(d._value.First());
    }

    protected override void SerializeValue(JsonSerializer json)
    {
        json.Write("Value", this._value);
    }

    protected override void DeserializeValue(JsonDeserializer json)
    {
        this._value = json.Read<double[]>("Value");
    }
}
