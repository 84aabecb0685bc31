using OBLAVAN.Tempus.Formats.Progression;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// Where a metric selector reads from. Built at one level (division, distance, round, group or
/// race), it fills the levels above it; the levels below stay null.
/// </summary>
public class SelectorContext
{
    public ProgressionDivision Division { get; }

    public ProgressionDistance? Distance { get; }

    public ProgressionRound? Round { get; }

    public ProgressionGroup? Group { get; }

    public ProgressionRace? Race { get; }

    public SelectorContext(ProgressionDivision division)
    {
        this.Division = division ?? throw new ArgumentNullException(nameof(division));
    }

    public SelectorContext(ProgressionDistance distance)
        : this((distance ?? throw new ArgumentNullException(nameof(distance))).Division)
    {
        this.Distance = distance;
    }

    public SelectorContext(ProgressionRound round)
        : this((round ?? throw new ArgumentNullException(nameof(round))).Distance)
    {
        this.Round = round;
    }

    public SelectorContext(ProgressionGroup group)
        : this((group ?? throw new ArgumentNullException(nameof(group))).Round)
    {
        this.Group = group;
    }

    public SelectorContext(ProgressionRace race)
        : this((race ?? throw new ArgumentNullException(nameof(race))).Group)
    {
        this.Race = race;
    }

    /// <summary>
    /// The rounds a selector of the level reads, in racing order: Division gives every round of
    /// the division (distances in division order, each distance's rounds by type), Distance the
    /// context distance's rounds, Round the context round. A level the context lacks throws.
    /// </summary>
    public IEnumerable<ProgressionRound> GetRounds(MetricLevel level)
    {
        switch (level)
        {
            case MetricLevel.Division:
                return this.Division.Distances.SelectMany(x => x.Rounds.OrderBy(y => y.Type)).ToList();

            case MetricLevel.Distance:
                return Require(this.Distance, nameof(this.Distance)).Rounds.OrderBy(x => x.Type).ToList();

            case MetricLevel.Round:
                return new List<ProgressionRound> { Require(this.Round, nameof(this.Round)) };
        }

        throw new NotImplementedException(level.ToString());
    }

    /// <summary>
    /// The division's distances a selector's distance text names, in division order. Blank: every
    /// distance at Division level, the context distance at finer levels. A number: the distances
    /// of those meters. "Same": those of the context distance's meters. "Middle": those of the
    /// median of the division's distinct meters (the lower one for an even count). With raced set,
    /// only raced distances are kept.
    /// </summary>
    public IEnumerable<ProgressionDistance> FindDistances(string distance, bool raced, MetricLevel level)
    {
        IEnumerable<ProgressionDistance> found;

        if (string.IsNullOrWhiteSpace(distance))
        {
            found = level == MetricLevel.Division
                ? this.Division.Distances
                : new[] { Require(this.Distance, nameof(this.Distance)) };
        }
        else if (int.TryParse(distance, out var meters))
        {
            found = this.WithMeters(meters);
        }
        else if (string.Equals(distance.Trim(), "Same", StringComparison.OrdinalIgnoreCase))
        {
            found = this.WithMeters(Require(this.Distance, nameof(this.Distance)).Meters);
        }
        else if (string.Equals(distance.Trim(), "Middle", StringComparison.OrdinalIgnoreCase))
        {
            var all = this.Division.Distances.Select(x => x.Meters).Distinct().OrderBy(x => x).ToList();

            found = all.Any() ? this.WithMeters(all[(all.Count - 1) / 2]) : Enumerable.Empty<ProgressionDistance>();
        }
        else
        {
            throw new NotSupportedException($"Unknown distance '{distance}'");
        }

        return (raced ? found.Where(x => x.IsRaced) : found).ToList();
    }

    private IEnumerable<ProgressionDistance> WithMeters(int meters)
    {
        return this.Division.Distances.Where(x => x.Meters == meters);
    }

    private static T Require<T>(T? value, string name)
        where T : class
    {
        return value ?? throw new InvalidOperationException(name + " is unavailable in the current context");
    }
}
