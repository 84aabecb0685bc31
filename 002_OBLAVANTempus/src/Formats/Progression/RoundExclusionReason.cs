/*
 * Names why an entry is left out of a round: scratched or sanctioned.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats.Progression
{
    public enum RoundExclusionReason
    {
        Scratched,
        Sanctioned,
    }
}
