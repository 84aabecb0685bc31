/*
 * Sanction card colours, with None as the default value.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Metrics
{
    public enum SanctionCard
    {
        None,
        Yellow,
        Red,
    }
}
