/*
 * Enumerates the ranking levels from national down to a single race, the ways to aggregate a
 * ranking, and the metrics a ranking is based on.
 */
namespace OBLAVAN.Tempus.IO.v3
{
    public enum RankingLevel
    {
        National,
        Competition,
        Event,
        Distance,
        Round,
        Race,
    }
    public enum RankingAggregate
    {
        Best,
        Composite,
        Last,
    }
    public enum RankingMetric
    {
        Time,
        Points,
        Place,
        Block,

        Sanction,
        Qualifier,
    }
}
