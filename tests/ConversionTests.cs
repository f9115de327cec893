/*
 * These tests call the CSV reader and the Excel writer directly, with no upload service. The first
 * writes tab-separated text to a temporary file and checks what the reader keeps from it. The
 * second copies the template workbook, writes headers and one data row into it, then reopens the
 * file to check the sheet name and the cell contents.
 */
namespace EfileUpload.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;

    using Xunit;

    public class ConversionTests
    {
        [Fact]
        public void CsvReaderTakesHeadersSheetNameAndTabbedLines()
        {
            var csv = Path.GetTempFileName();
            // The line with no tab is expected to be left out, so two data rows remain. The sheet
            // name is expected to come from the first field of the data lines, since "SheetA"
            // appears nowhere else.
            File.WriteAllText(csv, "Form\tName\nSheetA\tAnn\nno tab here\nSheetA\tBob\n");

            var data = new CsvReader().ReadHeader(csv);
            File.Delete(csv);

            Assert.Equal(new[] { "Form", "Name" }, data.Headers);
            Assert.Equal("SheetA", data.SheetName);
            Assert.Equal(new[] { "Ann", "Bob" }, data.DataRows.Select(r => r[1]));
        }

        [Fact]
        public void UpdateExcelWritesTheDataSheetInPlaceOfSheet1()
        {
            var xlsx = Path.GetTempFileName();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Template", "template.xlsx"), xlsx, true);
            // With 27 headers, the last one lands in column AA, the first column past Z, so
            // two-letter cell references are checked too.
            var headers = Enumerable.Range(1, 27).Select(i => "H" + i).ToList();
            var data = new ConvertedExcelFileData
                           {
                               Headers = headers,
                               DataRows = new List<List<string>> { new List<string> { "Data", "01234", "1234" } },
                               SheetName = "Data"
                           };

            new ExcelFileWriter().UpdateExcel(xlsx, data);

            using (var document = SpreadsheetDocument.Open(xlsx, false))
            {
                var workbookPart = document.WorkbookPart;
                Assert.Equal("Data", workbookPart.Workbook.Descendants<Sheet>().Single().Name.Value);
                // Every cell's text is read through InlineString, so a cell written without an
                // inline string would throw here rather than fail an assertion.
                var cells = ExcelFileWriter.GetWorksheetPart(workbookPart, "Data").Worksheet.Descendants<Cell>()
                    .ToDictionary(c => c.CellReference.Value, c => c.InlineString.InnerText);
                Assert.Equal("H1", cells["A1"]);
                Assert.Equal("H27", cells["AA1"]);
                // The single data row is expected on sheet row 12. Its second value, "01234", is
                // expected to come back as "01234-0000", while "1234" is kept as it is.
                Assert.Equal("01234-0000", cells["B12"]);
                Assert.Equal("1234", cells["C12"]);
            }

            File.Delete(xlsx);
        }
    }
}
