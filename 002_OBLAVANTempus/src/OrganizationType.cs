/*
 * Kinds of organization, defaulting to Unspecified, the first member.
 */
namespace OBLAVAN.Tempus
{
    public enum OrganizationType
    {
        Unspecified,

        Club,
        Training,
        GoverningBody,
        StateBody,
    }
}
