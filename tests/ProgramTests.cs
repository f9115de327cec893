namespace EfileUpload.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    using Xunit;

    /// <summary>
    /// Runs the program's entry point against the stand-in upload service on a free loopback port.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Binding to port 0 makes the OS hand out an unused port. FreePort releases that port
        /// again before the service binds it.
        /// </summary>
        private readonly string baseAddress = "http://localhost:" + FreePort();

        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        private readonly UploadService.UploadService service;

        public ProgramTests()
        {
            this.service = new UploadService.UploadService(this.baseAddress);
        }

        public void Dispose()
        {
            this.service.Dispose();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void CsvIsConvertedToXlsxAndUploaded()
        {
            var csv = Path.Combine(this.folder, "data.csv");
            File.WriteAllText(csv, "Form\tName\nSheetA\tAnn\nSheetA\tBob\n");

            // The arguments go in this order: file, user id, title, base address. That makes the
            // four that FewerThanFourArgumentsAreRefused requires.
            var output = Run(csv, "user7", "My title", this.baseAddress);

            Assert.Contains("FormsCreated = 2", output);
            Assert.Contains("UserID = user7", output);
            Assert.Contains("Success = True", output);
            // The converted workbook is expected next to the CSV, in the same folder, and only one
            // of them.
            Assert.Single(Directory.GetFiles(this.folder, "*.xlsx"));

            // a first line with no tab gives no headers, and the rows are still converted
            File.WriteAllText(csv, "Form,Name\nSheetA\tAnn\n");
            Assert.Contains("FormsCreated = 1", Run(csv, "user7", "My title", this.baseAddress));
        }

        [Fact]
        public void OtherFileIsSentAsItIs()
        {
            var text = Path.Combine(this.folder, "note.txt");
            File.WriteAllText(text, "plain text");

            var output = Run(text, "user7", "My title", this.baseAddress);

            Assert.Contains("not an Excel workbook", output);
            Assert.Contains("Success = False", output);
        }

        [Fact]
        public void FewerThanFourArgumentsAreRefused()
        {
            Assert.Contains("Only 2 parameters, must be 4 parameters.", Run("a.csv", "user7"));
        }

        [Fact]
        public void FailedUploadPrintsTheReason()
        {
            var text = Path.Combine(this.folder, "note.txt");
            File.WriteAllText(text, "plain text");

            // A second port from FreePort has no listener on it, so the program's request cannot
            // connect.
            var output = Run(text, "user7", "My title", "http://localhost:" + FreePort());

            Assert.Contains("Error = Connection refused", output);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Run(params string[] args)
        {
            // Console.Out is put back in the finally block, so an entry point that throws does not
            // leave later output going into this StringWriter.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Wrapping args in an object array passes it as the single string[] parameter of
                // Main. Passing the string array straight to Invoke would spread its items as
                // separate arguments.
                typeof(CsvReader).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }
    }
}
