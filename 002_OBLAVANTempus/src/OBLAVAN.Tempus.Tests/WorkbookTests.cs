/*
 * Tests the Excel layer: column-letter conversion, parsing of cell and row references, finding
 * cells and named ranges in a copy of the sample workbook, reading and writing cell values, and
 * importing skaters from an edited copy. ImportSkaters copies the sample into memory, lets a test
 * change the Skaters sheet through the OpenXML SDK, then loads the competition from that stream,
 * so the sample file is never altered.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OBLAVAN.Tempus.IO.Excel;
using Workbook = OBLAVAN.Tempus.IO.Excel.Workbook;
using Spin.Pillars.FileSystem.OS;

namespace OBLAVAN.Tempus.Tests;

[Collection("Env")]
public class WorkbookTests
{
   /// <summary>
   /// Column numbers are zero-based: 25 is Z, 26 rolls over to AA, 701 (26 + 26×26 − 1) is ZZ, 702
   /// starts AAA, and 16383 is XFD, Excel's last column. Each case also parses back from a
   /// reference on row 7.
   /// </summary>
   [Theory]
   [InlineData(0, "A")]
   [InlineData(25, "Z")]
   [InlineData(26, "AA")]
   [InlineData(701, "ZZ")]
   [InlineData(702, "AAA")]
   [InlineData(16383, "XFD")]
   public void ColumnLetters_RoundTrip(int column, string letters)
   {
      Assert.Equal(letters, CellReference.ColumnNumberToLetters(column));
      Assert.Equal(column, CellReference.Parse(letters + "7").Column);
   }

   [Fact]
   public void References_Parse()
   {
      // The quotes, sheet name and $ anchors are stripped: AB is column 27 zero-based, and
      // RelativeToSheet keeps only AB12.
      var cell = Assert.IsType<CellReference>(Reference.Parse("'Skater List'!$AB$12"));
      Assert.Equal(("Skater List", 27, 12, "AB12"), (cell.Sheet, cell.Column, cell.Row, cell.RelativeToSheet));
      // Two rows down and one column right of AB12 gives AC14.
      Assert.Equal("AC14", cell.AddRow(2).AddColumn().Reference);

      // The whole-row range 8 to 10 is inclusive, so it starts at row 8 with a count of 3.
      var rows = Assert.IsType<RowReference>(Reference.Parse("'Vault Entry'!$8:$10"));
      Assert.Equal(("Vault Entry", 8, 3), (rows.Sheet, rows.Start, rows.Count));
      // Text with neither a cell nor a row part is rejected.
      Assert.Throws<FormatException>(() => Reference.Parse("Total"));
   }

   [Fact]
   public void Workbook_FindsCellsNamedRangesAndValues()
   {
      // A temp copy, so defined names can be written without changing the sample workbook.
      var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tempus-wb-" + Guid.NewGuid() + ".xlsx");
      System.IO.File.Copy(SampleMeet.Workbook.PathedName, path);
      // Replaces the defined names with one cell name and one row-range name; the document is
      // disposed before Workbook.Open so the edits are saved to the file.
      using (var document = SpreadsheetDocument.Open(path, true))
         document.WorkbookPart.Workbook.DefinedNames = new DefinedNames(
            new DefinedName("Skaters!$A$3") { Name = "FirstNumber" },
            new DefinedName("'Skaters'!$3:$4") { Name = "FirstSkaters" });

      var workbook = Workbook.Open(OsFile.Parse(path));
      // Each named range comes as a name and its reference text, parsed here into a CellReference
      // or RowReference.
      var names = workbook.GetNamedRanges().ToDictionary(x => x.Item1, x => Reference.Parse(x.Item2));
      var first = Assert.IsType<CellReference>(names["FirstNumber"]);
      Assert.Equal("101", workbook.FindCell(first).CellValue.Text);
      Assert.Equal(2, Assert.IsType<RowReference>(names["FirstSkaters"]).Count);
      Assert.Equal("500", workbook.FindCell("events!$D$2").CellValue.Text);

      using var reopened = SpreadsheetDocument.Open(path, false);
      // Finds the Skaters worksheet through its relationship id in a read-only copy, to test
      // reading straight from its SheetData.
      var skaters = ((WorksheetPart)reopened.WorkbookPart.GetPartById(reopened.WorkbookPart.Workbook.Descendants<Sheet>().Single(x => x.Name == "Skaters").Id)).Worksheet.GetFirstChild<SheetData>();
      Assert.Equal(101, CellReference.Parse("A3").GetValue(skaters, typeof(int)));
      Assert.Equal(new DateTime(1998, 3, 14), CellReference.Parse("E3").GetValue(skaters, typeof(DateTime)));
      Assert.True(CellReference.Parse("H6").IsNull(skaters));
      Assert.False(CellReference.Parse("H5").IsNull(skaters));
   }

   [Fact]
   public void CellReference_ReadsAndWritesCellValues()
   {
      // A hand-built row: A1 holds a date serial with a fraction, B1 a plain number and C1 a
      // shared-string index.
      var data = new SheetData(new Row(
         new Cell { CellReference = "A1", CellValue = new CellValue("35868.75") },
         new Cell { CellReference = "B1", CellValue = new CellValue("7") },
         new Cell { CellReference = "C1", CellValue = new CellValue("0"), DataType = CellValues.SharedString }) { RowIndex = 1 });
      // Reading from given SheetData works with a sheet-qualified reference; the test relies on
      // column and row alone.
      Assert.Equal(7, CellReference.Parse("Skaters!$B$1").GetValue(data, typeof(int)));
      // The .75 fraction of the serial is three quarters of a day, giving 18:00.
      Assert.Equal(new DateTime(1998, 3, 14, 18, 0, 0), CellReference.Parse("A1").GetValue(data, typeof(DateTime)));
      var culture = System.Globalization.CultureInfo.CurrentCulture;
      try
      {
         // German culture uses a comma as decimal separator, so reading 35868.75 correctly shows
         // the stored text is parsed independently of culture.
         System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
         Assert.Equal(35868.75, CellReference.Parse("A1").GetValue(data, typeof(double)));
      }
      finally
      {
         System.Globalization.CultureInfo.CurrentCulture = culture;
      }

      // The second write to the same cell wins, so Find sees Y.
      CellReference.Parse("B1").SetValue(data, "X");
      CellReference.Parse("B1").SetValue(data, "Y");
      Assert.Equal("Y", CellReference.Parse("B1").Find(data).InnerText);
      // Writing a number to a cell marked as a shared string clears that data type, so the value
      // is not read as a string index.
      CellReference.Parse("C1").SetValue(data, (object)5);
      Assert.Null(CellReference.Parse("C1").Find(data).DataType);
   }

   private static Competition ImportSkaters(Action<Worksheet> edit)
   {
      using var stream = new System.IO.MemoryStream();
      using (var source = SampleMeet.Workbook.OpenRead())
         source.CopyTo(stream);
      using (var document = SpreadsheetDocument.Open(stream, true))
         edit(((WorksheetPart)document.WorkbookPart.GetPartById(document.WorkbookPart.Workbook.Descendants<Sheet>().Single(x => x.Name == "Skaters").Id)).Worksheet);
      // Rewound after the document is disposed and its edits flushed into the stream, so LoadXml
      // reads the edited workbook from the start.
      stream.Position = 0;
      return Competition.LoadXml(stream, Env.DefaultsDirectory);
   }

   [Theory]
   [InlineData(true)]
   [InlineData(false)]
   public void Import_EmptyHeaderCellKeepsLaterColumnsInPlace(bool stored)
   {
      // The Tags header (I2) is left empty, as a cell without a value or as no cell at all.
      var competition = ImportSkaters(sheet =>
      {
         // I2 is the Tags heading; with stored true the cell stays without a value, with false it
         // is removed from the sheet.
         var cell = sheet.Descendants<Cell>().Single(x => x.CellReference == "I2");
         if (stored)
            cell.RemoveAllChildren();
         else
            cell.Remove();
         cell.DataType = null;
      });
      // Skater 104's 500 m seed time must still read 42730 ms, showing the columns right of the
      // empty heading did not shift.
      Assert.Equal(TimeSpan.FromMilliseconds(42730), competition.Skaters.Single(x => x.Number == 104).SeedTimes[500]);
   }

   [Fact]
   public void Import_TableEndsAtARowWithOnlyANoteRightOfIt()
   {
      var competition = ImportSkaters(sheet =>
      {
         var data = sheet.Descendants<SheetData>().Single();
         var last = data.Elements<Row>().Last().RowIndex.Value;
         // A row just past the table with a value only in column Z; import must stop before it and
         // keep the 15 skaters.
         data.Append(new Row(new Cell { CellReference = $"Z{last + 1}", CellValue = new CellValue("15") }) { RowIndex = last + 1 });
      });
      Assert.Equal(15, competition.Skaters.Count);
   }

   [Fact]
   public void Import_BirthDateWithATimePart()
   {
      // Serial 36900.5: the .5 adds noon to the birth date, and import must keep it rather than
      // reject the value.
      var competition = ImportSkaters(sheet => sheet.Descendants<Cell>().Single(x => x.CellReference == "E6").CellValue = new CellValue("36900.5"));
      Assert.Equal(new DateTime(2001, 1, 9, 12, 0, 0), competition.Skaters.Single(x => x.Number == 104).DateOfBirth);
   }
}
