/*
 * Names the stages of a progression, with Unspecified as the default value.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats.Progression
{
    public enum Round
    {
        Unspecified,

        Preliminary,
        Heat,
        QuarterFinal,
        SemiFinal,
        Final,
    }
}
