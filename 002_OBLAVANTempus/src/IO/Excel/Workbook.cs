using System;
using System.Collections.Generic;
using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using Spin.Pillars.FileSystem;

namespace OBLAVAN.Tempus.IO.Excel {
    public class Workbook {
        internal SpreadsheetDocument Document { get; private set; }

        private SharedStringTable _sharedStrings;

        public static Workbook Open(System.IO.Stream stream, bool writable = false) {
            return new Workbook(SpreadsheetDocument.Open(stream, writable));
        }

        /// <summary>
        /// Open a workbook from the filesystem.
        /// </summary>
        public static Workbook Open(File file, bool writable = false) {
            var workbook = new Workbook(file, writable);
            workbook.Open();
            return workbook;
        }

        public Workbook(SpreadsheetDocument document) {
            Document = document;
            Writable = document.FileOpenAccess == System.IO.FileAccess.ReadWrite;
            // A workbook without text cells has no shared string table part.
            _sharedStrings = Document.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault()?.SharedStringTable;
        }

        public Workbook(File file, bool writable) {
            File = file;
            Writable = writable;
        }

        public File File { get; }

        public bool Writable { get; }

        private void Open() {
            Document = SpreadsheetDocument.Open(File.PathedName, Writable);
            _sharedStrings = Document.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault()?.SharedStringTable;
        }

        internal bool TryFindSheet(string name, out SheetData sheet) {
            return (sheet = FindSheet(name)) != null;
        }

        internal SheetData FindSheet(string name, bool caseSensitive = false) {
            StringValue sheet_id = Document.WorkbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(x => string.Compare(x.Name, name, !caseSensitive) == 0)?.Id;

            if (sheet_id is null)
                return null;

            if (Document.WorkbookPart.GetPartById(sheet_id) is not WorksheetPart worksheet)
                return null;

            // A sheet whose part is not a worksheet, such as a chart sheet, gives null.
            return worksheet.Worksheet.Elements<SheetData>().First();
        }

        internal IEnumerable<string> ReadTableColumnHeaders(SheetData data, int columnOffset = 0, int rowOffset = 0) {
            // Counts stored rows, not row numbers, so blank rows missing from the file are not
            // counted by rowOffset; First throws when no row remains.
            var row = data.Elements<Row>().Skip(rowOffset).First();
            // Read by column position up to the last stored cell, so an empty cell absent from the
            // file gives null in its place.
            var columns = row.Elements<Cell>().Select(x => CellReference.Parse(x.CellReference).Column + 1).DefaultIfEmpty(0).Max();
            return EnumerateCells(row, columnOffset, Math.Max(0, columns - columnOffset));
        }

        internal IEnumerable<IEnumerable<string>> ReadTable(SheetData data, int columns, int columnOffset, int rowOffset = 0) {
            return data.Elements<Row>()
                .Skip(rowOffset)
                .TakeWhile(x => !RowIsEmpty(x, columns, columnOffset))
                .Select(x => EnumerateCells(x, columnOffset, columns));
        }

        private static bool RowIsEmpty(Row row, int cells, int cellOffset = 0) {
            return row.Elements<Cell>().Where(x => Enumerable.Range(cellOffset, cells).Contains(CellReference.Parse(x.CellReference).Column)).All(x => string.IsNullOrWhiteSpace(x.CellValue?.Text));
        }

        private string ReadCellValue(Cell cell) {
            // value is index based on the keys of the shared string table
            return cell.DataType?.Value == CellValues.SharedString
                ? _sharedStrings.ElementAt(int.Parse(cell.CellValue.Text)).InnerText
                : cell.CellValue?.Text;
        }

        private IEnumerable<string> EnumerateCells(Row row, int offset, int count) {
            // ToDictionary throws if two cells in a row share a reference.
            var lookup = row.Elements<Cell>().ToDictionary(x => x.CellReference, x => ReadCellValue(x));
            var reference = new CellReference(0, (int)row.RowIndex.Value);

            return Enumerable.Range(offset, count)
                .Select(x => lookup.TryGetValue(reference.AddColumn(x).Reference, out var value)
                    ? value
                    : null);
        }

        /// <summary>
        /// Gets a specific cell from the document
        /// </summary>
        public Cell FindCell(string reference) {
            return FindCell(CellReference.Parse(reference));
        }

        /// <summary>
        /// Gets a specific cell from the document
        /// </summary>
        public Cell FindCell(CellReference reference) {
            if (string.IsNullOrEmpty(reference.Sheet))
                throw new ArgumentException($@"Cell Reference must have Sheet Value", nameof(reference));

            // Null when the sheet, row or cell is not present.
            var sheet = FindSheet(reference.Sheet);
            var row = sheet?.Elements<Row>().FirstOrDefault(x => (x.RowIndex ?? 0) == reference.Row);
            return row?.Elements<Cell>().FirstOrDefault(x => x.CellReference == reference.RelativeToSheet);
        }

        /// <summary>
        /// Reads the named ranges from the document where the first item is the name and the second item is the cell reference.
        /// </summary>
        public IEnumerable<(string, string)> GetNamedRanges() {

            if (Document.WorkbookPart.Workbook.DefinedNames is DefinedNames name_ranges) {

                foreach (var range in name_ranges) {
                    // The text of a defined name is its formula, usually a sheet-qualified cell or
                    // row reference.
                    DefinedName value = (DefinedName)range;
                    yield return (value.Name.Value, value.Text);
                }
            }
        }
    }
}
