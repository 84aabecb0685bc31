/*
 * Tries text as a row reference such as 'Sheet'!$8:$8 first, then as a cell reference, else throws
 * FormatException.
 */
namespace OBLAVAN.Tempus.IO.Excel
{
    public abstract class Reference
    {
        public static Reference Parse(string text)
        {
            if (RowReference.TryParse(text, out var row))
                return row;

            if (CellReference.TryParse(text, out var cell))
                return cell;

            throw new System.FormatException($@"{text} is not a valid reference");
        }
    }
}
