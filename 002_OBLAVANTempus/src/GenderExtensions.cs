/*
 * Gives a gender prefix for plural titles, ending in a space so it can go straight before a name.
 * Mixed and unspecified give an empty string, and any other value throws.
 */
using System;

namespace OBLAVAN.Tempus
{
    public static class GenderExtensions
    {
        public static string ToPlural(this Gender gender)
        {
            return gender switch
            {
                Gender.Female => "Ladies ",
                Gender.Male => "Mens ",
                Gender.Mixed => String.Empty,
                Gender.Unspecified => String.Empty,
                _ => throw new NotImplementedException(gender.ToString()),
            };
        }
    }
}
