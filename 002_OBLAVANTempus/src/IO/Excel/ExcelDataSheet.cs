/*
 * Base for reading a worksheet into entities: IdentifyColumns reads the header row through the
 * Workbook and maps each header cell to a TColumn value, while subclasses supply the aliases and
 * implement Parse. Headers and aliases are compared lowercased with spaces removed, so an enum
 * name, a listed alias or a spaced alias can all match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DocumentFormat.OpenXml.Spreadsheet;

namespace OBLAVAN.Tempus.IO.Excel
{
    public abstract class ExcelDataSheet<TColumn, TEntity> where TColumn : struct
    {
        protected abstract List<(string, TColumn)> ColumnAliases { get; }

        public ExcelDataSheet(Competition competition, Workbook workbook, SheetData data)
        {
            Competition = competition;
            Workbook = workbook;
            Sheet = data;
        }

        public Competition Competition { get; }
        public Workbook Workbook { get; }

        public SheetData Sheet { get; }

        /// <summary>
        /// Yields positions counted from columnOffset, so index 0 is the column at columnOffset;
        /// headers that match nothing are skipped. Two aliases differing only in case make
        /// ToDictionary throw.
        /// </summary>
        protected virtual IEnumerable<(int Index, TColumn Column)> IdentifyColumns(int columnOffset = 0, int rowOffset = 0)
        {
            // keep two lookups for reducing the number of iterations we need to make
            // case insensitive lookups, often have to "guess" how something is documented.
            var lookup = ColumnAliases.ToDictionary(x => x.Item1.ToLower(), x => x.Item2);
            var aliases = ColumnAliases.Select(x => (x.Item1.ToLower().Replace(" ", ""), x.Item2));

            var columns = Workbook.ReadTableColumnHeaders(Sheet, columnOffset, rowOffset).Select(x => x?.Trim() ?? "").ToList();
            for (int i = 0; i < columns.Count; i++)
            {
                // Example: " Start Time " becomes "starttime". Enum.TryParse also accepts a
                // numeric string such as "2".
                var str = columns[i].ToLower().Replace(" ", "");

                // try to parse the column
                if(Enum.TryParse<TColumn>(str, ignoreCase: true, out var column) 
                    || lookup.TryGetValue(str, out column)
                    || CaseInsensitiveScan(aliases, str, out column))
                    yield return (i, column);
            }
        }

        /// <summary>
        /// Returns the column of the first equal alias; both sides are already lowercased and
        /// space-free, so plain equality is enough.
        /// </summary>
        private static bool CaseInsensitiveScan(IEnumerable<(string, TColumn)> source, string search, out TColumn value) {
            var posibilities = source.Where(x => x.Item1 == search).ToList();
            if (!posibilities.Any()) {
                value = default;
                return false;
            }
            value = posibilities.First().Item2;
            return true;
        }

        public abstract void Parse();
    }
}
