/*
 * Seeding orders: serpentine, meaning back and forth, or linear, meaning in plain order.
 */
namespace OBLAVAN.Tempus
{
    public enum SeedingStyle
    {
        Serpentine,
        Linear,
    }
}
