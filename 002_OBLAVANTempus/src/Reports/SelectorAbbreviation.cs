using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Reports;

/// <summary>
/// Column heading of one metric selector: ToString gives the short heading (fits a 12-wide
/// column for most selectors), Description the selector's full text.
/// </summary>
public class SelectorAbbreviation
{
    public string Abbreviation { get; private set; } = null!;
    public string? Description { get; private set; }

    public SelectorAbbreviation(MetricSelector selector)
    {
        Abbreviation = Abbreviate(selector);
        Description = selector.ToString();
    }

    /// <summary>
    /// Used when a saved report is loaded.
    /// </summary>
    private SelectorAbbreviation()
    {
    }

    public override string ToString() => Abbreviation;

    /// <summary>
    /// Aggregate (left out when Best, the default, or none), metric with its level after a slash,
    /// then the distance filter: "Last Pl/Rd", "Sum Pts/Dst", "Prev DRk", "Seed 500m".
    /// </summary>
    private static string Abbreviate(MetricSelector selector)
    {
        if (selector.Randomize == true)
            return "Rand";

        var parts = new List<string>();

        if (selector.Aggregate is { } aggregate && aggregate != MetricAggregate.Best)
            parts.Add(Abbreviate(aggregate));

        if (selector.Metric is { } metric)
            parts.Add(selector.Level is { } level ? $"{Abbreviate(metric)}/{Abbreviate(level)}" : Abbreviate(metric));

        if (!string.IsNullOrWhiteSpace(selector.Distance))
            parts.Add(int.TryParse(selector.Distance, out var meters) ? $"{meters}m" : selector.Distance.Trim());

        return parts.Join(" ");
    }

    private static string Abbreviate(MetricAggregate aggregate) => aggregate switch
    {
        MetricAggregate.LookBack => "Back",
        MetricAggregate.Previous => "Prev",
        _ => aggregate.ToString()
    };

    private static string Abbreviate(MetricType metric) => metric switch
    {
        MetricType.SeedTime => "Seed",
        MetricType.FinishTime => "Time",
        MetricType.Points => "Pts",
        MetricType.Place => "Pl",
        MetricType.FinishPlace => "FPl",
        MetricType.Round => "Rnd",
        MetricType.Group => "Grp",
        MetricType.Sanction => "San",
        MetricType.OverallRank => "ORk",
        MetricType.DistanceRank => "DRk",
        MetricType.CombinedDistanceRank => "CRk",
        MetricType.Qualifier => "Qual",
        MetricType.Card => "Card",
        MetricType.DnsFirstRound => "DNS1",
        _ => metric.ToString()
    };

    private static string Abbreviate(MetricLevel level) => level switch
    {
        MetricLevel.Division => "Div",
        MetricLevel.Distance => "Dst",
        MetricLevel.Round => "Rd",
        _ => level.ToString()
    };
}
