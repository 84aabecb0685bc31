/*
 * Gives each sheet type's default sheet name as its enum member name.
 */
namespace OBLAVAN.Tempus.IO.Excel
{
    public static class SheetTypesExtensions
    {
        public static string ToDefaultName(this SheetTypes type)
        {
            return type.ToString();
        }
    }
}
