/*
 * How an entry qualifies: none, extra, advanced or direct.
 */
namespace OBLAVAN.Tempus
{
    public enum QualificationType
    {
        None,
        Extra,
        Advanced,
        Direct
    }
}
