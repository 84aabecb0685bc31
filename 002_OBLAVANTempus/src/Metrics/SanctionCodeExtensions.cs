using System;

namespace OBLAVAN.Tempus.Metrics;

/// <summary>
/// The penalty card a sanction code stands for.
/// </summary>
public static class SanctionCodeExtensions
{
    /// <summary>
    /// YC is a yellow card and RC a red card (the texts CardsMetric prints); any other code, or
    /// none, is no card.
    /// </summary>
    public static SanctionCard ToCard(this SanctionCode? code)
    {
        if (string.Equals(code?.Abbreviation, "YC", StringComparison.OrdinalIgnoreCase))
        {
            return SanctionCard.Yellow;
        }

        if (string.Equals(code?.Abbreviation, "RC", StringComparison.OrdinalIgnoreCase))
        {
            return SanctionCard.Red;
        }

        return SanctionCard.None;
    }
}
