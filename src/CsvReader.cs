/*
 * Reads a tab-separated text file into a ConvertedExcelFileData. The first line gives the headers,
 * each later line that contains a tab becomes a data row, and the first field of the second line
 * is taken as the sheet name. ColumnConfigurations is never set here, so it stays null for the
 * writer.
 */
namespace EfileUpload
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class CsvReader
    {
        public ConvertedExcelFileData ReadHeader(string fileName)
        {
            using (var sr = new StreamReader(fileName))
            {
                // Headers starts as an empty list, so callers get a non-null list even when the
                // first line has no tab.
                var convertedFileData = new ConvertedExcelFileData { Headers = new List<string>() };
                string line;

                var cnt = 0;
                // Stays empty when the second line has no tab, because the sheet name is only
                // picked up inside the tab branch.
                var sheetName = "";
                var dataRows = new List<List<string>>();

                // Lines without a tab are skipped but still counted, so a tab-less first line
                // leaves the headers empty.
                while ((line = sr.ReadLine()) != null)
                {
                    cnt++;
                    if (line.Contains("\t"))
                    {                        
                        var items = line.Split('\t');
                        if (items.Length != 0)
                        {      
                            // Only the first physical line becomes the header row; Headers stays
                            // empty if that line has no tab.
                            if (cnt == 1)
                            {
                                convertedFileData.Headers = items.ToList();
                            }
                            else
                            {
                                var dr = new List<string>();
                                var cntr = 0;
                                foreach (var item in items)
                                {                         
                                    cntr++;
                                    // Example: the lines "Name\tAge" then "Q1\t30" give Headers
                                    // [Name, Age], SheetName "Q1" and one data row [Q1, 30]. The
                                    // sheet-name field is kept in the row as well.
                                    if (cnt == 2 && cntr == 1)
                                    {
                                        sheetName = item;
                                    }
                                    dr.Add(item);
                                }

                                dataRows.Add(dr);
                            }
                        }
                    }
                }

                convertedFileData.SheetName = sheetName;
                convertedFileData.DataRows = dataRows;

                return convertedFileData;
            }
        }
    }
}
