/*
 * Timing methods, manual or through FinishLynx, that TimingSettings chooses between.
 */
namespace OBLAVAN.Tempus
{
    public enum TimingMethod
    {
        Manual,
        FinishLynx,
    }
}
