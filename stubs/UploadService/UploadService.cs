// A stand-in for the e-file upload service, which cannot be had here. It serves
// POST <base>/json/UploadExcelFileData and answers from the uploaded workbook: one form for
// each row below a sheet's header row.
namespace UploadService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;

    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class UploadService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        private readonly string baseAddress;

        public UploadService(string baseAddress)
        {
            this.baseAddress = baseAddress.TrimEnd('/') + "/";
            this.listener.Prefixes.Add(this.baseAddress);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        private static void Main(string[] args)
        {
            using (var service = new UploadService(args.Length > 0 ? args[0] : "http://localhost:8080/"))
            {
                Console.WriteLine("Stand-in upload service listening on {0}", service.baseAddress);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        private void Serve()
        {
            var uploadPath = new Uri(new Uri(this.baseAddress), "json/UploadExcelFileData").AbsolutePath;
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    // the listener was closed
                    return;
                }

                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != uploadPath)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    var upload = JObject.Parse(reader.ReadToEnd());
                    var result = this.Answer((string)upload["userId"], (string)upload["base64Data"], (string)upload["originTitle"]);
                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { UploadExcelFileDataResult = result }));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
        }

        private object Answer(string userId, string base64Data, string originTitle)
        {
            var details = new List<string>();
            var forms = 0;
            var errors = false;
            SpreadsheetDocument document = null;
            try
            {
                document = SpreadsheetDocument.Open(new MemoryStream(Convert.FromBase64String(base64Data)), false);
            }
            catch (Exception)
            {
                // not a package: answered below as not a workbook
            }

            var workbookPart = document?.WorkbookPart;
            if (workbookPart == null)
            {
                details.Add("The uploaded file is not an Excel workbook.");
                errors = true;
            }
            else
            {
                details.Add(string.Format("Upload '{0}'", originTitle));
                var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable;
                foreach (var sheet in workbookPart.Workbook.Descendants<Sheet>())
                {
                    var rows = ((WorksheetPart)workbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Row>().ToList();
                    var headers = rows.Count > 0 ? FilledCells(rows[0], sharedStrings) : new Dictionary<string, string>();
                    var sheetForms = Math.Max(rows.Count - 1, 0);
                    forms += sheetForms;
                    details.Add(string.Format("Sheet '{0}': {1} forms", sheet.Name, sheetForms));
                    foreach (var row in rows.Skip(1))
                    {
                        var filled = FilledCells(row, sharedStrings);
                        foreach (var header in headers.Where(h => !filled.ContainsKey(h.Key)))
                        {
                            details.Add(string.Format("Sheet '{0}' row {1}: '{2}' is empty", sheet.Name, row.RowIndex, header.Value));
                            errors = true;
                        }
                    }
                }
            }

            document?.Dispose();

            return new
                       {
                           Details = details,
                           Successful = workbookPart != null,
                           UserId = userId,
                           DataContainsErrors = errors,
                           FormsCreated = forms,
                           PartnerWebAddress = this.baseAddress + "partner/" + userId
                       };
        }

        // the row's non-empty cells, by column letters
        private static Dictionary<string, string> FilledCells(Row row, SharedStringTable sharedStrings)
        {
            return row.Elements<Cell>()
                .Select(c => new { Column = new string(c.CellReference.Value.TakeWhile(char.IsLetter).ToArray()), Text = Text(c, sharedStrings) })
                .Where(c => c.Text != string.Empty)
                .ToDictionary(c => c.Column, c => c.Text);
        }

        private static string Text(Cell cell, SharedStringTable sharedStrings)
        {
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                return sharedStrings.ElementAt(int.Parse(cell.CellValue.Text)).InnerText;
            }

            return cell.InlineString?.InnerText ?? cell.CellValue?.Text ?? string.Empty;
        }
    }
}
