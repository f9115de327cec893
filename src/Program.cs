/*
 * Runs a command-line upload that takes a file path, a user id, an origin title and a service base
 * address. A .csv file is first turned into an .xlsx built from a bundled template, and the file
 * is then posted as base64 inside a JSON body. The service's JSON reply is deserialized into
 * RootObject and its fields are written to the console and the log. PostXml reports failures by
 * returning an empty string and filling an error message, which Main prints, while other
 * exceptions are logged and rethrown.
 */
namespace EfileUpload
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using Newtonsoft.Json;
    using NLog;

    internal class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        // must have 4 args
        private static void Main(string[] args)
        {
            try
            {
                // Writes a separator of 250 '=' characters so each run stands out in the log.
                Logger.Info(CultureInfo.InvariantCulture, "{0}", string.Concat(Enumerable.Repeat("=", 250)));
                Logger.Info(
                    CultureInfo.InvariantCulture,
                    "This program was called with the following arguments {0}.",
                    string.Join(",", args.Select(x => string.Format(CultureInfo.InvariantCulture, "[{0}]", x))));
                
                var strError = string.Empty;

                // At least four arguments are needed and any beyond the fourth are ignored. With
                // fewer, only a message is printed.
                if (args.Length > 3)
                {
                    string fullFileName = args[0];
                    string userId = args[1];
                    string sOriginTitle = args[2];

                    string useThisFile = fullFileName;

                    // The extension check ignores case, so "DATA.CSV" is converted too, and any
                    // other file is uploaded unchanged.
                    if (fullFileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        // The template is found next to the running assembly. If that directory
                        // can't be determined, the .csv file itself is uploaded.
                        string workingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        if (workingDirectory != null)
                        {
                            // make a copy of the template and write it to the uploaded folder
                            const string TEMPLATE_FILE = @"Template/template.xlsx";
                            var sTemplatFile = Path.Combine(workingDirectory, TEMPLATE_FILE);

                            var uploadFolder = Path.GetDirectoryName(fullFileName);
                            // A new GUID name keeps each copy distinct in the upload folder.
                            // File.Copy without overwrite throws if the target already exists.
                            var newName = Guid.NewGuid() + ".xlsx";
                            
                            // copy the template file to this folder
                            var sNewFile = Path.Combine(uploadFolder, newName);
                            File.Copy(sTemplatFile, sNewFile);

                            // open the .csv file and get its metadata
                            var c = new CsvReader();
                            // The CSV is parsed separately from the copy and then written into the
                            // copied template. The converted file then replaces the original as
                            // the one to upload.
                            var metaData = c.ReadHeader(fullFileName);

                            // update the excel document with the converted metadata
                            var ect = new ExcelFileWriter();
                            ect.UpdateExcel(sNewFile, metaData);

                            useThisFile = sNewFile;                            
                        }
                    }

                    var sBase64Data = string.Empty;
                    using (var fs = new FileStream(useThisFile, FileMode.Open))
                    {
                        using (var br = new BinaryReader(fs))
                        {
                            // The whole file is read into memory at once, and Convert.ToInt32
                            // throws OverflowException for files longer than int.MaxValue bytes.
                            sBase64Data = Convert.ToBase64String(br.ReadBytes(Convert.ToInt32(fs.Length)));
                            br.Close();
                        }
                    }

                    // The lower-case property names are serialized as they stand, giving the JSON
                    // field names userId, base64Data and originTitle.
                    var uploadData = new UploadExcelFileData
                                         {
                                             userId = userId,
                                             base64Data = sBase64Data,
                                             originTitle = sOriginTitle
                                         };

                    
                    // The fourth argument is trimmed and the fixed path /json/UploadExcelFileData
                    // is appended. strError is only filled if the post fails.
                    var response = PostXml(
                        args[3].Trim() + @"/json/UploadExcelFileData",
                        JsonConvert.SerializeObject(uploadData),
                        ref strError);

                    Logger.Trace("The response is:{0}{1}", Environment.NewLine, response);
                    // An empty reply, whether from a failure or from an empty body, is reported as
                    // an error with whatever message PostXml set, and nothing is parsed.
                    if (string.IsNullOrEmpty(response))
                    {
                        WriteToConsole("Error", strError);
                        return;
                    }
                    
                    var results = JsonConvert.DeserializeObject<RootObject>(response);

                    OutputResults(results);
                }
                else
                {
                    Console.WriteLine("Only {0} parameters, must be 4 parameters.", args.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // The bare throw rethrows after logging and keeps the original stack trace.
                throw;
            }
        }

        private static void OutputResults(RootObject uploadResult)
        {
            var startString = "-----------------Started at: " + DateTime.Now;
            Console.WriteLine(startString);
            Logger.Info(startString);
            // If the reply has no UploadExcelFileDataResult, these accesses throw
            // NullReferenceException, which Main logs and rethrows. Details entries are printed
            // one per line.
            WriteToConsole("Details", string.Join(Environment.NewLine, uploadResult.UploadExcelFileDataResult.Details));
            WriteToConsole("Success", uploadResult.UploadExcelFileDataResult.Successful.ToString());
            WriteToConsole("UserID", uploadResult.UploadExcelFileDataResult.UserId);
            WriteToConsole("DataContainErrors", uploadResult.UploadExcelFileDataResult.DataContainsErrors.ToString());
            WriteToConsole("FormsCreated", uploadResult.UploadExcelFileDataResult.FormsCreated.ToString(CultureInfo.InvariantCulture));
            WriteToConsole("PartnerWebAddress", uploadResult.UploadExcelFileDataResult.PartnerWebAddress);
            var endString = "-----------------Ended at: " + DateTime.Now;
            Logger.Info(endString);
            Console.WriteLine(endString);
        }

        public static void WriteToConsole(string id, string value)
        {
            // Each value goes to the log and the console as "id = value", for example "Success =
            // True" for a true flag.
            var writeString = string.Format(CultureInfo.InvariantCulture, "{0} = {1}", id, value);
            Logger.Info(writeString);
            Console.WriteLine(writeString);
        }

        /// <summary>
        /// Posts the body with an application/json content type and returns the response body. Any
        /// exception is logged, its message is put in errormessage, and an empty string is returned
        /// instead.
        /// </summary>
        public static string PostXml(string uri, string data, ref string errormessage)
        {
            using (var wb = new ExtendedWebClient())
            {
                try
                {
                    // The trace entry holds the whole body, including the base64 file content.
                    Logger.Trace("posting the following data to the web service: {0}{1}", Environment.NewLine, data);

                    // An infinite timeout means the request waits with no limit, overriding the
                    // constructor default.
                    wb.Timeout = Timeout.Infinite;
                    wb.Headers[HttpRequestHeader.ContentType] = "application/json";

                    return wb.UploadString(uri, data);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    errormessage = ex.Message;
                    return string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Request body sent to the upload service.
    /// </summary>
    public class UploadExcelFileData
    {
        public string userId { get; set; }

        public string base64Data { get; set; }

        public string originTitle { get; set; }
    }

    /// <summary>
    /// Result fields read from the service reply and printed by OutputResults.
    /// </summary>
    public class UploadExcelFileDataResult
    {
        public List<string> Details { get; set; }

        public bool Successful { get; set; }

        public string UserId { get; set; }

        public bool DataContainsErrors { get; set; }

        public int FormsCreated { get; set; }

        public string PartnerWebAddress { get; set; }
    }

    /// <summary>
    /// Matches the reply's top-level object, whose only property wraps the result.
    /// </summary>
    public class RootObject
    {
        public UploadExcelFileDataResult UploadExcelFileDataResult { get; set; }
    }
}
