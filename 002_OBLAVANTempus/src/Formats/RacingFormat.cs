/*
 * Names the racing formats: all finals, knockout, or relays.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats
{
    public enum RacingFormat
    {
        AllFinals,
        Knockout,
        Relays,
    }
}
