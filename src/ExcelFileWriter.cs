/*
 * Builds an .xlsx workbook from converted tabular data by editing an existing spreadsheet file in
 * place. UpdateExcel appends a font, a fill and a cell format to the stylesheet and adds a new
 * worksheet holding a header row and the data rows as inline-string cells. It then removes a sheet
 * named Sheet1 and saves. ColumnLetter turns zero-based column positions into reference letters
 * and CreateTextCell builds each cell, while the Create* style helpers append an entry and return
 * its zero-based index.
 */
namespace EfileUpload
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;

    using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
    using Color = System.Drawing.Color;
    using Font = DocumentFormat.OpenXml.Spreadsheet.Font;
    using Row = DocumentFormat.OpenXml.Spreadsheet.Row;

    public class ExcelFileWriter
    {
        // working on the office/excel column like AA to ... BA and so on
        private string ColumnLetter(int intCol)
        {
            // Input is zero-based: 0 gives "A", 25 gives "Z", 26 gives "A" then "A" as "AA", and
            // 52 gives "BA". A first or second letter that works out to code 64 becomes a space,
            // and Trim removes the leading ones.
            var lngChar1 = (ushort)((intCol / 676) + 64);

            var lngChar2 = (ushort)(((intCol % 676) / 26) + 64);
            var lngChar3 = (ushort)((intCol % 26) + 65);

            var char1 = ((char)(lngChar1 > 64 ? lngChar1 : 32)).ToString();
            var char2 = ((char)(lngChar2 > 64 ? lngChar2 : 32)).ToString();
            var char3 = ((char)lngChar3).ToString();

            return string.Concat(char1, char2, char3).Trim();
        }

        private Cell CreateTextCell(string header, uint index, string text, UInt32Value styleIndex)
        {
            // The reference joins the column letter and the row number, so column "C" in row 12
            // gives "C12".
            var cell = new Cell { DataType = CellValues.InlineString, CellReference = header + index, StyleIndex = styleIndex };
            // Only a five-character value whose first character is '0' is changed, so "01234"
            // becomes "01234-0000". All other values pass through as given.
            if (text.Length == 5)
            {
                // need to add because excel strips it.
                if (text[0].Equals('0'))
                {
                    text += "-0000";
                }
            }

            var inlineString = new InlineString();
            var t = new Text { Text = text };
            inlineString.AppendChild(t);

            cell.AppendChild(inlineString);

            cell.StyleIndex = styleIndex;

            // The same text is written both as the inline string and as the cell value.
            cell.CellValue = new CellValue(text);

            return cell;
        }

        public void UpdateExcel(string fn, ConvertedExcelFileData data)
        {
            // Opens the copied template for editing; the document is disposed even if a step
            // throws before Close.
            using var d = SpreadsheetDocument.Open(fn, true);

            // update the document properties
            d.PackageProperties.Title = "2016 Template";
            d.PackageProperties.Modified = System.DateTime.Now;
            d.PackageProperties.LastModifiedBy = "LanraNix";

            var workbookPart = d.WorkbookPart;

            // The style entries are added to the workbook's existing stylesheet. Only the cell
            // format's index is kept and applied to every written cell, and that format points at
            // font 0 and fill 0.
            var styleSheet = workbookPart.WorkbookStylesPart.Stylesheet;
            CreateFont(styleSheet, "Arial", 10, true, Color.Black);
            CreateFill(styleSheet, Color.White);
            var fmt = CreateCellFormat(styleSheet, 0, 0, 49);

            styleSheet.Save();

            // Add a WorksheetPart to the WorkbookPart.
            var part = workbookPart.AddNewPart<WorksheetPart>();

            var sheetData = new SheetData();
            part.Worksheet = new Worksheet(sheetData);
            var sheets = d.WorkbookPart.Workbook.GetFirstChild<Sheets>();
            var relId = d.WorkbookPart.GetIdOfPart(part);

            // Sheet ids must be unique: with existing ids 1 and 2 the new sheet gets 3, and with
            // no sheets it gets 1.
            uint sheetId = 1;
            if (sheets.Elements<Sheet>().Any())
            {
                sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1u;
            }

            var sheet = new Sheet { Id = relId, SheetId = sheetId, Name = data.SheetName };
            sheets.Append(sheet);

            uint rowIndex = 0;
            // Headers go in row 1, starting at column A.
            var row = new Row { RowIndex = ++rowIndex };

            sheetData.AppendChild(row);
            var cellIndex = 0;
            foreach (var value in data.Headers)
            {
                row.AppendChild(CreateTextCell(this.ColumnLetter(cellIndex++), rowIndex, value ?? string.Empty, fmt));
            }

            // Column settings are only copied when there is at least one header and a
            // configuration was supplied.
            if (data.Headers.Count > 0 && data.ColumnConfigurations != null)
            {
                // A clone is inserted because an Open XML element that already has a parent can't
                // be attached to a second tree.
                var clonedColumns = (Columns)data.ColumnConfigurations.Clone();

                part.Worksheet.InsertAfter(clonedColumns, part.Worksheet.SheetFormatProperties);
            }

            //now the data
            rowIndex = 11;
            // Because rowIndex is set to 11 and pre-incremented, the first data row lands in row
            // 12 and rows 2 to 11 stay empty. Each row's cells restart at column A.
            foreach (var dataRow in data.DataRows)
            {
                cellIndex = 0;
                row = new Row { RowIndex = ++rowIndex };
                sheetData.AppendChild(row);
                foreach (var dataItem in dataRow)
                {
                    var cell = CreateTextCell(this.ColumnLetter(cellIndex++), rowIndex, dataItem ?? string.Empty, fmt);
                    row.AppendChild(cell);
                }
            }

            // deleting the other worksheets as sheets
            var sheetToDelete =
                workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => "Sheet1" == s.Name);
            
            if (sheetToDelete != null)
            {
                // The worksheet part is looked up by the entry's relationship id before the entry
                // is removed. Then the part itself is deleted from the package.
                var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheetToDelete.Id);

                sheetToDelete.Remove();

                workbookPart.DeletePart(worksheetPart);
            }

            workbookPart.Workbook.Save();

            d.Close();
        }

        public static WorksheetPart GetWorksheetPart(WorkbookPart workbookPart, string sheetName)
        {
            // First throws InvalidOperationException when no sheet has the given name, and the
            // name match is case-sensitive.
            var relationshipId = workbookPart.Workbook.Descendants<Sheet>().First(s => sheetName.Equals(s.Name)).Id;
            return (WorksheetPart)workbookPart.GetPartById(relationshipId);
        }

        private UInt32Value CreateFont(Stylesheet styleSheet, string fontName, double? fontSize, bool isBold, Color foreColor)
        {
            var font = new Font();
            if (!string.IsNullOrEmpty(fontName))
            {
                var name = new FontName { Val = fontName };
                font.Append(name);
            }

            if (fontSize.HasValue)
            {
                var size = new FontSize { Val = fontSize.Value };
                font.Append(size);
            }

            if (isBold)
            {
                var bold = new Bold();
                font.Append(bold);
            }
            
            // Rebuilding the colour with FromArgb drops its known-colour name, so ToHtml gives a
            // hex form such as "#000000" for black rather than a name. The "#" is then stripped,
            // leaving six hex digits and no alpha.
            var color = new DocumentFormat.OpenXml.Spreadsheet.Color { Rgb = new HexBinaryValue { Value = ColorTranslator.ToHtml(Color.FromArgb(foreColor.A, foreColor.R, foreColor.G, foreColor.B)).Replace("#", "") } };
            font.Append(color);

            styleSheet.Fonts.Append(font);
            // The count is read before it is raised, so it is the zero-based index of the font
            // just appended. With Count 2 the new font is index 2 and Count becomes 3. Count is
            // kept by hand and has to match the number of entries.
            var fontId = styleSheet.Fonts.Count;
            styleSheet.Fonts.Count++;

            return fontId;
        }

        private UInt32Value CreateFill(Stylesheet styleSheet, Color fillColor)
        {
            // Builds a solid pattern fill whose foreground colour is encoded the same way as in
            // CreateFont, so white becomes "FFFFFF".
            var fill = new Fill(new PatternFill(new ForegroundColor { Rgb = new HexBinaryValue { Value = ColorTranslator.ToHtml(Color.FromArgb(fillColor.A, fillColor.R, fillColor.G, fillColor.B)).Replace("#", "") } })
                           {
                               PatternType =
                                   PatternValues
                                   .Solid
                           });
            styleSheet.Fills.Append(fill);

            // Returns the new fill's index using the same read-then-increment rule as CreateFont.
            var fillIndex = styleSheet.Fills.Count;
            styleSheet.Fills.Count++;

            return fillIndex;
        }

        private UInt32Value CreateCellFormat(Stylesheet styleSheet, UInt32Value fontIndex, UInt32Value fillIndex, UInt32Value numberFormatId)
        {
            var cellFormat = new CellFormat();
            // A null index leaves that attribute unset on the format.
            if (fontIndex != null)
            {
                cellFormat.FontId = fontIndex;
            }

            if (fillIndex != null)
            {
                cellFormat.FillId = fillIndex;
            }

            if (numberFormatId != null)
            {

                cellFormat.NumberFormatId = numberFormatId;
                // ApplyNumberFormat is only set together with a number format id.
                cellFormat.ApplyNumberFormat = BooleanValue.FromBoolean(true);
            }

            styleSheet.CellFormats.Append(cellFormat);

            // The returned index is what cells use as their StyleIndex.
            var formatIndex = styleSheet.CellFormats.Count;
            styleSheet.CellFormats.Count++;

            return formatIndex;
        }
    }
}
