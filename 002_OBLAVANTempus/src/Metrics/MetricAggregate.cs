/*
 * Ways to combine one metric over several results, such as best, last or sum.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Metrics
{
    public enum MetricAggregate
    {
        Best,
        Last,
        Sum,
        Min,
        Max,
        LookBack,
        All,
        Previous,
    }
}
