/*
 * Names two ways of distributing entries: in plain order, or back and forth.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats
{
    public enum DistributionStrategy
    {
        Linear,
        Serpentine,
    }
}
