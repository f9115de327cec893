/*
 * Carries one sheet's header cells, data rows, sheet name and column settings from the CSV reader
 * to the Excel writer.
 */
namespace EfileUpload
{
    using System.Collections.Generic;

    using DocumentFormat.OpenXml.Spreadsheet;

    public class ConvertedExcelFileData
    {
        public Columns ColumnConfigurations { get; set; }

        public List<string> Headers { get; set; }

        public List<List<string>> DataRows { get; set; }

        public string SheetName { get; set; }
    }
}
