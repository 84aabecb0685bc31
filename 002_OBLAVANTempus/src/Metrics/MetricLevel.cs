/*
 * Scopes a metric can be taken at: division, distance or round.
 */
namespace OBLAVAN.Tempus.Metrics
{
    public enum MetricLevel
    {
        Division,
        Distance,
        Round,
    }
}
