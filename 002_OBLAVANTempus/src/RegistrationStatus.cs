/*
 * Stages of registration, from unpublished through open to closed.
 */
namespace OBLAVAN.Tempus
{
    public enum RegistrationStatus
    {
        Unpublished,
        Published,
        Open,
        Closed,
    }
}
