/*
 * Kinds of value a metric selector can rank on, from times and points to places, ranks, sanctions
 * and qualification.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Metrics
{
    public enum MetricType
    {
        SeedTime,
        FinishTime,

        Points,

        Place,
        FinishPlace,

        Round,
        Group,
        Sanction,

        OverallRank,
        DistanceRank,
        CombinedDistanceRank,

        Qualifier,

        Card,
        DnsFirstRound,
    }
}
