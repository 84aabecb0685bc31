using System.Linq;
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace OBLAVAN.Tempus.IO.Excel
{
    public class CellReference : Reference
    {
        /// <summary>
        /// Sheet prefix is optional and its quotes are each optional; dollar signs for absolute
        /// references are accepted and dropped. The match is not anchored, so it can succeed on a
        /// reference found inside longer text.
        /// </summary>
        private static Regex _referenceParser = new Regex(@"('?(?<sheet>[\w\s]+)'?!)?\$?(?<column>[A-Z]+)\$?(?<row>\d+)", RegexOptions.Compiled);

        public static CellReference Parse(string text)
        {
            if (!TryParse(text, out var reference))
                throw new System.FormatException($@"{text} is not a valid cell reference");

            return reference;
        }

        public static bool TryParse(string text, out CellReference reference)
        {
            var match = _referenceParser.Match(text);

            if (!match.Success)
            {
                reference = null;
                return false;
            }

            // Reference takes the plain column-row form, without sheet or dollar signs, so it
            // matches the cell references compared in Find.
            reference = new CellReference(match.Groups["sheet"].Value, match.Groups["column"].Value, int.Parse(match.Groups["row"].Value));
            return true;
        }

        private static int ParseColumnNumber(string columnName)
        {
            // letters in excel are base 26
            return columnName.Aggregate(0, (total, x) => total * 26 + (x - 'A' + 1)) - 1;
        }

        /// <summary>
        /// This function will take a zero based column number to its letters, such as 0 to A, 3 to D, 25 to Z, and 26 to AA
        /// see: https://stackoverflow.com/questions/181596/how-to-convert-a-column-number-e-g-127-into-an-excel-column-e-g-aa
        /// </summary>
        public static string ColumnNumberToLetters(int column)
        {
            // Bijective base 26, last letter first: 0 is A, 26 is AA, 701 is ZZ, 702 is AAA.
            var letters = "";
            for (column++; column > 0; column = (column - 1) / 26)
                letters = (char)('A' + (column - 1) % 26) + letters;
            return letters;
        }

        public int Column { get; }
        public string ColumnText => ColumnNumberToLetters(Column);
        public int Row { get; }
        public string Sheet { get; }

        public string Reference { get; }

        /// <summary>
        /// Used only by TryParse; the column arrives as letters and is converted to the zero based
        /// number.
        /// </summary>
        private CellReference(string sheet, string column, int row, string reference = null)
        {
            Sheet = sheet;
            Column = ParseColumnNumber(column);
            Row = row;
            Reference = reference ?? $"{column}{row}";
        }
        
        /// <summary>
        /// Sheet stays null on this path, and the reference text is built without a sheet prefix,
        /// so it matches the CellReference attribute stored in a sheet's cells.
        /// </summary>
        public CellReference(int column, int row, string reference = null)
        {
            Column = column;
            Row = row;
            Reference = reference ?? $"{ColumnNumberToLetters(column)}{row}";
        }

        /// <summary>
        /// Creates a new reference without sheet or original text, so the result always uses the
        /// plain column-row form.
        /// </summary>
        public CellReference AddRow(int rows = 1) => new CellReference(Column, Row + rows);
        public CellReference AddColumn(int columns = 1) => new CellReference(Column + columns, Row);

        public Cell Find(SheetData sheet)
        {
            var row = sheet.Elements<Row>().FirstOrDefault(x => x.RowIndex == Row);

            if (row == null)
                return null;

            // Compares against Reference, which parsing leaves without sheet or dollar signs.
            return row.Elements<Cell>().FirstOrDefault(x => x.CellReference == Reference);
        }

        /// <summary>
        /// True when the cell or its row is absent as well as when it holds no value.
        /// </summary>
        public bool IsNull(SheetData data) => Find(data)?.CellValue?.Text is null;

        public object GetValue(SheetData sheet, System.Type type)
        {
            var cell = Find(sheet);

            // The typed branches throw when the cell is missing; only the fallback text path
            // tolerates a null cell.
            if (type == typeof(double))
                return double.Parse(cell.CellValue.Text, System.Globalization.CultureInfo.InvariantCulture);

            if (type == typeof(decimal))
                return decimal.Parse(cell.CellValue.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

            if (type == typeof(System.DateTime))
                return System.DateTime.FromOADate(double.Parse(cell.CellValue.Text, System.Globalization.CultureInfo.InvariantCulture));
            
            if (type == typeof(int))
                return int.Parse(cell.CellValue.Text);

            return cell?.CellValue?.Text;
        }

        /// <summary>
        /// Writes the value's ToString form and clears the data type, so an earlier text type does
        /// not stay on the value; requires the cell to already exist.
        /// </summary>
        public void SetValue(SheetData sheet, object value)
        {
            var cell = Find(sheet);
            cell.DataType = null;
            cell.CellValue = new CellValue(value.ToString());
        }
        
        public void SetValue(SheetData sheet, string value)
        {
            // nothing to do here
            if (value is null)
                return;

            var cell = Find(sheet);
            cell.DataType = new EnumValue<CellValues>(CellValues.InlineString);
            // Replaces any earlier value or inline string; the cell must exist.
            cell.CellValue = null;
            cell.InlineString = new InlineString(new Text(value));
        }

        public void SetValue(SheetData sheet, System.DateTime value)
        {
            var cell = Find(sheet);
            cell.DataType = new EnumValue<CellValues>(CellValues.Date);
            cell.CellValue = new CellValue(value);
        }

        /// <summary>
        /// Drops the sheet and any dollar signs, giving the form cells use inside their own sheet.
        /// </summary>
        public string RelativeToSheet => $"{ColumnText}{Row}";

        public override string ToString()
        {
            return Reference;
        }
    }
}
