/*
 * End-to-end tests that start the portal with the repository's start-portal script on a free local
 * port, in a new temporary data folder. The tests then seed its SQLite database and data files and
 * check its HTTP API. Portal is an xUnit class fixture, so one server and one seeded database are
 * shared by every test in PortalTests and removed in Dispose after all of them have run. Each
 * request carries user headers, which the download log is checked against. The last test skips
 * HTTP and calls the controller's private filter builder by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DisturbanceLibraryWebPortal.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DisturbanceLibraryWebPortal.Tests
{
    // Starts README's start command in a new data folder and seeds it.
    public class Portal : IDisposable
    {
        /// <summary>
        /// Four folders above the test assembly's folder; start-portal and src/Logs are located
        /// from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// A GUID-named folder under the temp path, so each fixture starts with no database or
        /// files left from an earlier run.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly HttpClient Client = new HttpClient();
        private readonly Process m_server;

        public Portal()
        {
            // The 2024 subfolder holds a.csv, whose seeded Path is 2024/a.csv.
            Directory.CreateDirectory(Path.Combine(Data, "2024"));
            // Port 0 lets the system pick a free port, and the listener is stopped so that the
            // portal can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The portal runs with Data as its working folder, which the sqlite3 seeding and the
            // file writes below also use.
            m_server = Process.Start(new ProcessStartInfo("bash", $"{Root}/start-portal {port}") { WorkingDirectory = Data, UseShellExecute = false });
            Client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            // These headers come back in the download log as User, Name (first and last name
            // joined by a space) and Email.
            Client.DefaultRequestHeaders.Add("UserID", "jdoe");
            Client.DefaultRequestHeaders.Add("FirstName", "Jane");
            Client.DefaultRequestHeaders.Add("LastName", "Doe");
            Client.DefaultRequestHeaders.Add("EmailID", "jane@example.com");

            // Polls once a second until the count route succeeds, so seeding waits for a running
            // server; after 120 failed tries, about two minutes, the constructor throws.
            for (int i = 0; !Get("api/File/Count/All").IsSuccessStatusCode; i++)
            {
                if (i == 120)
                    throw new TimeoutException("The portal did not start.");

                Thread.Sleep(1000);
            }

            // Seeding waits for sqlite3 to exit. In the new database the rows get IDs 1 to 4 and
            // the fields get IDs 1 (Site) and 2 (Voltage). Only all.zip is prepositioned, gone.csv
            // gets no file on disk, and file 2's South value is entered twice so that distinct
            // results can be checked.
            Process.Start(new ProcessStartInfo("sqlite3", "DisturbanceLibrary.db \"" +
                "INSERT INTO [File] (Name, Path, ProcessedDate, FileHash, Processed, PrepositionedZip) VALUES " +
                "('a.csv', '2024/a.csv', '2024-01-01', 1, 1, 0), ('b.csv', 'b.csv', '2024-01-02', 2, 1, 0), " +
                "('all.zip', 'all.zip', '2024-01-03', 3, 1, 1), ('gone.csv', 'gone.csv', '2024-01-04', 4, 1, 0);" +
                "INSERT INTO AdditionalField (Name) VALUES ('Site'), ('Voltage');" +
                "INSERT INTO AdditionalFieldValue (FileID, AdditionalFieldID, Value) VALUES (1, 1, 'North'), (2, 1, 'South'), (2, 1, 'South'), (1, 2, '13.8');\"")
            { WorkingDirectory = Data, UseShellExecute = false }).WaitForExit();

            // Only a.csv and b.csv get contents; a.csv has a DeviceName metadata row and VA and VB
            // columns, and License.txt sits at the data folder root.
            File.WriteAllText(Path.Combine(Data, "2024/a.csv"), "DeviceName,Meter A,,Name of the meter\nwaveform-timestamp,VA,VB\n0,1.5,-2\n1,2.5,3\n");
            File.WriteAllText(Path.Combine(Data, "b.csv"), "DeviceName,Meter B,,\nwaveform-timestamp,IA\n0,7\n");
            File.WriteAllText(Path.Combine(Data, "License.txt"), "Data licence");
        }

        public HttpResponseMessage Get(string path)
        {
            try
            {
                // .Result blocks, and a refused connection during start-up surfaces as
                // AggregateException; turning it into 503 lets the polling loop retry instead of
                // failing.
                return Client.GetAsync(path).Result;
            }
            catch (AggregateException)
            {
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
        }

        public void Dispose()
        {
            // kill sends its default signal to the bash process started above, whose exit is
            // awaited before the data folder, database included, is deleted.
            Process.Start("kill", m_server.Id.ToString()).WaitForExit();
            m_server.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    public class PortalTests : IClassFixture<Portal>
    {
        private readonly Portal m_portal;

        public PortalTests(Portal portal) => m_portal = portal;

        /// <summary>
        /// Fails the test unless the status is 200, then returns the body as text.
        /// </summary>
        private string Text(string path)
        {
            HttpResponseMessage response = m_portal.Get(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void HomePageAnswers() => Assert.Contains("<html", Text(""));

        /// <summary>
        /// Four rows were seeded, and the body is the bare number.
        /// </summary>
        [Fact]
        public void CountAllGivesSeededFiles() => Assert.Equal("4", Text("api/File/Count/All"));

        /// <summary>
        /// Single fails if any other row comes back, so all.zip must be the only row carrying the
        /// prepositioned flag.
        /// </summary>
        [Fact]
        public void PrepositionedZipGivesOnlyThatRow() => Assert.Equal("all.zip", (string)JArray.Parse(Text("api/File/PrepositionedZip")).Single()["Name"]);

        [Fact]
        public void ContentsParsesFile()
        {
            // File 1 is a.csv, read through its 2024/a.csv path; its VA column holds 1.5 and 2.5.
            JObject contents = JObject.Parse(Text("api/File/1/Contents"));
            Assert.Equal("Meter A", (string)contents["MetaData"]["DeviceName"]);
            Assert.Equal(new[] { 1.5, 2.5 }, contents["Data"]["VA"].Values<double>());
            // ID 99 was never seeded and must give 400.
            Assert.Equal(HttpStatusCode.BadRequest, m_portal.Get("api/File/99/Contents").StatusCode);
        }

        [Fact]
        public void DownloadGivesFileAndLogsUser()
        {
            HttpResponseMessage response = m_portal.Get("api/File/2/Download");
            Assert.Equal("b.csv", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal(File.ReadAllBytes(Path.Combine(m_portal.Data, "b.csv")), response.Content.ReadAsByteArrayAsync().Result);
            // The fixture's headers must appear in an entry for a single file; the log can also
            // hold entries from other tests sharing the server.
            Assert.Contains(JArray.Parse(Text("api/DownloadLog")), log => (int)log["Files"] == 1 && (string)log["User"] == "jdoe" && (string)log["Name"] == "Jane Doe" && (string)log["Email"] == "jane@example.com");
        }

        [Fact]
        public void LicenseDownloads() => Assert.Equal("Data licence", Text("api/File/License/Download"));

        [Fact]
        public void SelectedDownloadZipsKnownFilesAndLicenseLast()
        {
            // ID 99 matches no file, and the archive must still be built from the other two.
            HttpResponseMessage response = m_portal.Client.PostAsync("api/File/Download/Selected", new StringContent("[1, 2, 99]", Encoding.UTF8, "application/json")).Result;
            Assert.Equal("SelectedFiles.zip", response.Content.Headers.ContentDisposition.FileName);

            using (ZipArchive zip = new ZipArchive(response.Content.ReadAsStreamAsync().Result))
                Assert.Equal(new[] { "a.csv", "b.csv", "License.txt" }, zip.Entries.Select(entry => entry.FullName));
        }

        /// <summary>
        /// Field 1 (Site) gives North and South, with file 2's duplicate South collapsed; the
        /// values are sorted because their order is not asserted.
        /// </summary>
        [Fact]
        public void OptionsGivesDistinctValues() => Assert.Equal(new[] { "North", "South" }, JArray.Parse(Text("api/AdditionalFieldValue/Options/1")).Select(row => (string)row["Value"]).OrderBy(value => value));

        /// <summary>
        /// File 1's values in seeded order: Site, then Voltage.
        /// </summary>
        [Fact]
        public void ValuesListedByFile() => Assert.Equal(new[] { "North", "13.8" }, JArray.Parse(Text("api/AdditionalFieldValue/1")).Select(row => (string)row["Value"]));

        [Fact]
        public void MissingFileIsLogged()
        {
            // Logs are written under the repository's src folder, not the data folder; files
            // present before the request are excluded so that only new logs count.
            string logs = Path.Combine(Portal.Root, "src/Logs");
            string[] before = Directory.Exists(logs) ? Directory.GetFiles(logs) : new string[0];
            // File 4 (gone.csv) has a row but no file on disk, which must give 500 and a logged
            // FileNotFoundException.
            Assert.Equal(HttpStatusCode.InternalServerError, m_portal.Get("api/File/4/Contents").StatusCode);
            Assert.Contains(Directory.GetFiles(logs).Except(before), log => File.ReadAllText(log).Contains("FileNotFoundException"));
        }

        [Fact]
        public void FilterIsWrittenSafely()
        {
            // ProcessFilter is a private instance method, reached by reflection and called on a
            // new FileController with no running server.
            MethodInfo processFilter = typeof(FileController).GetMethod("ProcessFilter", BindingFlags.NonPublic | BindingFlags.Instance);
            string Filter(string name, string equality, string value, string type) =>
                (string)processFilter.Invoke(new FileController(), new object[] { new FileController.FilterRow { Name = name, Equality = equality, Value = value, Type = type } });

            // Every quote in the expected text is doubled. The name's ] becomes ]] inside brackets
            // and its ' becomes ''. The operator is trimmed and upper-cased. The value is wrapped
            // in %...%, with O'Neil's single quote ending up as four.
            Assert.Equal("[a]]b''c] LIKE ''%O''''Neil%''", Filter("a]b'c", " like ", "O'Neil", null));
            Assert.Equal("[Name] = ''a.csv''", Filter("Name", "=", "a.csv", null));
            // A numeric value is written without quotes, and an unrecognised operator such as ";
            // DROP" comes out as =.
            Assert.Equal("[Voltage] = 1.5", Filter("Voltage", "; DROP", "1.5", "Numeric"));
            // A numeric value that is not accepted, here 1,5, becomes NULL, while the operator is
            // kept.
            Assert.Equal("[Voltage] >= NULL", Filter("Voltage", ">=", "1,5", "Numeric"));
        }
    }
}
