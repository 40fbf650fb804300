/*
 * Serves the files listed in the File table over a Web API. It can count and list records, return
 * one parsed PQDS file, and download a single file, a chosen set or a filtered set. Each file is
 * read from disk by joining the record's Path to the configured root folder. Downloads of several
 * files are zipped in memory together with the configured license text. File downloads are logged
 * through LogDownload with the caller's claims. FilteredSelection, FilteredCount and
 * FilteredDownload all run one dynamic SQL query that pivots additional field values into columns,
 * and they differ only in paging.
 */
using DisturbanceLibraryWebPortal.Model;
using GSF.Configuration;
using GSF.Data;
using GSF.Data.Model;
using GSF.PQDS;
using GSF.Web.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Results;
using File = DisturbanceLibraryWebPortal.Model.File;

namespace DisturbanceLibraryWebPortal.Controllers
{
    /// <summary>
    /// Actions that touch the database each open their own AdoDataConnection on the systemSettings
    /// settings and dispose it before returning, so requests share no connection.
    /// </summary>
    [RoutePrefix("api/File")]
    [ViewOnly]
    public class FileController : ModelController<File>
    {
        #region [ Properties ]

        /// <summary>
        /// One filter criterion posted by the client. Name is the column to compare, which may be a
        /// File column or an additional field name. Equality is the operator, Value is the operand
        /// text, and Type chooses between numeric and text comparison.
        /// </summary>
        public class FilterRow 
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public string Equality { get; set; }
            public string Value { get; set; }

            /// <summary>
            /// Only the exact text Numeric selects a numeric comparison; any other value, including
            /// null, compares as quoted text.
            /// </summary>
            public string Type { get; set; }
        }

        /// <summary>
        /// Operators a filter may use. ProcessFilter matches the client's operator against this
        /// list case-insensitively and uses = for anything not on it, so only these texts reach the
        /// SQL.
        /// </summary>
        private static readonly string[] AllowedEqualities = { "=", "<>", "!=", ">", "<", ">=", "<=", "LIKE", "NOT LIKE" };

        private string RootPath
        {
            get
            {
                CategorizedSettingsElementCollection settings = ConfigurationFile.Current.Settings["systemSettings"];
                // Supplies ./ as the default and a description for the RootPath setting before its
                // value is read.
                settings.Add("RootPath", "./", "Path to the Import Folder.");

                // Path.GetFullPath turns a relative setting, such as the default ./, into an
                // absolute path based on the process's current directory.
                return Path.GetFullPath(settings["RootPath"].ValueAs<string>("./"));
            }
        }

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Gets the total number of Records in the File table.
        /// </summary>
        /// <returns>A JSON object with the total number of records.</returns>
        [HttpGet]
        [Route("Count/All")]
        public IHttpActionResult GetAllFilesCount()
        {
            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                // Counts every row, including the prepositioned zip records that the filtered
                // queries leave out.
                int count = new TableOperations<File>(connection).QueryRecordCount();
                return Ok(count);
            }
        }

        /// <summary>
        /// Gets the list of prepositioned zip files from the File table
        /// </summary>
        /// <returns>A JSON array with the prepositioned zip file records.</returns>
        [HttpGet]
        [Route("PrepositionedZip")]
        public IHttpActionResult GetPrepositionedZipFiles()
        {
            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                // Returns the records flagged PrepositionedZip, which are the rows
                // GetFilteredTable excludes by requiring PrepositionedZip = 0.
                List<File> files = new TableOperations<File>(connection).QueryRecordsWhere("PrepositionedZip = 1").ToList();
                return Ok(files);
            }
        }

        /// <summary>
        /// Gets the contents of the File with the provided id.
        /// </summary>
        /// <param name="fileID">ID of the File to be returned.</param>
        /// <returns>A JSON object with the contents of the file.</returns>
        [HttpGet]
        [Route("{fileID:int}/Contents")]
        public IHttpActionResult GetFile(int fileID)
        {
            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                File fileRecord = new TableOperations<File>(connection).QueryRecordWhere("ID = {0}", fileID);
                // An unknown ID gives a 400 response, not a 404.
                if (fileRecord == null)
                    return BadRequest($"No file associated with an ID of {fileID}");
                // The stored Path is relative to RootPath; PQDSFile.Read parses that file and the
                // parsed object becomes the response body.
                PQDSFile pqdsFile= PQDSFile.Read(Path.Combine(RootPath, fileRecord.Path));
                return Ok(pqdsFile);
            }
        }


        /// <summary>
        /// Downloads selected file.
        /// </summary>
        /// <param name="fileID">Id of the file to be downloaded.</param>
        /// <returns>
        ///     <see cref="HttpResponseMessage"/>
        /// </returns>
        [HttpGet]
        [Route("{fileID:int}/Download")]
        public IHttpActionResult DownloadFile(int fileID)
        {
            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                File fileRecord = new TableOperations<File>(connection).QueryRecordWhere("ID = {0}", fileID);

                if (fileRecord == null)
                    return BadRequest($"No file associated with an ID of {fileID}");

                // The whole file is loaded into memory; a record whose file is gone from disk
                // throws here, after the lookup succeeded.
                var fileBytes = System.IO.File.ReadAllBytes(Path.Combine(RootPath,fileRecord.Path));
                Stream stream = new MemoryStream(fileBytes);

                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StreamContent(stream)
                };
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = fileRecord.Name
                };
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/csv");

                ResponseMessageResult responseMessageResult = ResponseMessage(response);

                // The download is logged as one file once the response is built but before it is
                // returned.
                LogDownload(1);

                return responseMessageResult;

            }

        }

        [HttpGet]
        [Route("License/Download")]
        public IHttpActionResult DownloadLicenseFile()
        {
            try
            {
                // ReadLicenseFile throws when the configured file cannot be read; the catch turns
                // that into a 500 response carrying the exception.
                Stream stream = new MemoryStream(ReadLicenseFile());

                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StreamContent(stream)
                };
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = "License.txt"
                };
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/csv");

                return ResponseMessage(response);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost]
        [Route("Download/Selected")]
        public IHttpActionResult DownloadSelectedFiles([FromBody] int[] fileIDs)
        {
            List<File> files = new List<File>();
            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                // IDs with no record are skipped, so the zip and the logged count cover only found
                // files. For IDs 3, 7 and 99 where 99 has no record, two files are zipped and 2 is
                // logged.
                foreach (int id in fileIDs)
                {
                    File fileRecord = new TableOperations<File>(connection).QueryRecordWhere("ID = {0}", id);
                    if (fileRecord != null)
                    {
                        files.Add(fileRecord);
                    }
                }
            }

            LogDownload(files.Count);
            return ZipFiles(files, "SelectedFiles.zip");
        }

        /// <summary>
        /// Builds the archive in memory. Each record's file is read from RootPath plus its Path and
        /// stored under the record's Name, and then a License.txt entry from ReadLicenseFile is
        /// added last.
        /// </summary>
        private IHttpActionResult ZipFiles(List<File> files, string zipName)
        {
            byte[] zipBytes = null;
            using (MemoryStream outStream = new MemoryStream())
            {
                // leaveOpen is true, so outStream outlives the archive. The archive must be
                // disposed at the end of this block to finish the zip before its bytes are copied
                // out.
                using (ZipArchive archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
                {
                    foreach (File fileRecord in files)
                    {
                        var fileBytes = System.IO.File.ReadAllBytes(System.IO.Path.Combine(RootPath, fileRecord.Path));
                        ZipArchiveEntry fileEntry = archive.CreateEntry(fileRecord.Name);

                        using (BinaryWriter writer = new BinaryWriter(fileEntry.Open()))
                        {
                            writer.Write(fileBytes, 0, fileBytes.Length);
                            writer.Close();
                        }
                    }

                    var licenseBytes = ReadLicenseFile();
                    ZipArchiveEntry licenseEntry = archive.CreateEntry("License.txt");
                    using (BinaryWriter writer = new BinaryWriter(licenseEntry.Open()))
                    {
                        writer.Write(licenseBytes, 0, licenseBytes.Length);
                        writer.Close();
                    }
                }

                outStream.Seek(0, SeekOrigin.Begin);
                zipBytes = outStream.ToArray();
            }

            Stream stream = new MemoryStream(zipBytes);
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(stream)
            };

            // Content headers are cleared before the attachment name and binary content type are
            // set.
            response.Content.Headers.Clear();
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = zipName
            };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return ResponseMessage(response);
        }

        [HttpPost]
        [Route("Filtered/{pageSize:int}/{pageIndex:int}")]
        public IHttpActionResult FilteredSelection([FromBody] FilterRow[] filters, int pageSize, int pageIndex)
        {
            // With pageSize 20 and pageIndex 3, rows 60 to 79 are returned.
            List<File> filteredFiles = GetFilteredTable(filters, pageSize, pageIndex);
            return Ok(filteredFiles);
        }

        [HttpPost]
        [Route("Filtered/Count")]
        public IHttpActionResult FilteredCount([FromBody] FilterRow[] filters)
        {
            // A pageSize of 0 leaves out OFFSET and FETCH, so every matching row is loaded and
            // counted in memory.
            List<File> filteredFiles = GetFilteredTable(filters, 0, 0);
            return Ok(filteredFiles.Count);
        }


        private List<File> GetFilteredTable(FilterRow[] filters, int pageSize = 0, int pageIndex = 0)
        {
            // The query runs in two stages on the server. First it collects every distinct
            // AdditionalField name as a bracketed, comma-separated list, such as [Site],[Voltage];
            // COALESCE leaves out the comma before the first name. Then it executes the inner
            // statement with sp_executesql, using that list as the PIVOT columns.
            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
            {
                // The inner statement turns each file's additional field values into one column
                // per field, with MAX taking the value for each file and field. Only files with
                // PrepositionedZip = 0 and at least one additional field value pass the inner
                // joins. Filters are ANDed into a WHERE on the pivoted columns, and results are
                // sorted by Name. Paging is added only for a positive pageSize. The inner
                // statement is itself a quoted literal, so filter text from ProcessFilter carries
                // doubled quotes.
                string statement = @"
                    DECLARE @PivotColumns NVARCHAR(MAX)
                    SELECT @PivotColumns = COALESCE(@PivotColumns + ',[' + [Key] + ']','[' + [Key] + ']')
                        FROM (Select DISTINCT Name AS [Key] FROM AdditionalField AS AF  ) AS [Fields]

                    print @Pivotcolumns
                    DECLARE @SQLStatement NVARCHAR(MAX) = N'
                    SELECT ID,Name,Path,ProcessedDate, FileHash, Processed, PrepositionedZip FROM (
	                    SELECT
	                    [File].*,
	                    AdditionalField.Name as AdditionalField,
	                    AdditionalFieldValue.Value
	                    FROM
		                    [File] JOIN
		                    AdditionalFieldValue ON [File].ID = AdditionalFieldValue.FileID JOIN
		                    AdditionalField ON AdditionalFieldValue.AdditionalFieldID = AdditionalField.ID
                        WHERE [File].PrepositionedZip = 0
                    ) as tbl
                    PIVOT(
	                    MAX(tbl.Value)
	                    FOR AdditionalField IN ('+@Pivotcolumns+')
                    ) as pvt
                    "
                    + (filters.Length > 0 ? 
                    @"Where
                        "+ string.Join(" AND ", filters.Select(f => ProcessFilter(f))) +@"
                    " : "")
                    +@"              
                    ORDER BY Name
                    "
                    + (pageSize > 0 ? 
                    $@"
                    OFFSET {pageIndex * pageSize} ROWS
                    FETCH NEXT {pageSize} ROWS ONLY
                    "
                    : "")
                    +@"
                    '
                    exec sp_executesql @SQLStatement;
                ";

                // The rows of the DataTable are each mapped to a File record; only the File
                // columns are projected, so pivoted field values are not returned.
                var results = connection.RetrieveData(statement, "");

                var tableOp = new TableOperations<File>(connection);
                return results.Select().Select(row => tableOp.LoadRecord(row)).ToList();
            }
        }

        /// <summary>
        /// Renders one filter as a condition placed inside the inner statement literal. The name is
        /// bracket-quoted with ] doubled, and ' is doubled once so it is a single quote again once
        /// the outer literal is read.
        /// </summary>
        private string ProcessFilter(FilterRow filter)
        {
            string name = (filter.Name ?? "").Replace("]", "]]").Replace("'", "''");
            // Null or unlisted operators become =. A match returns the list's own spelling, so
            // "like " becomes LIKE and the EndsWith check below still works.
            string equality = AllowedEqualities.FirstOrDefault(op => string.Equals(op, (filter.Equality ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "=";

            if (filter.Type == "Numeric")
            {
                // Values are parsed with the invariant culture and written back in round-trip
                // form, so 1e3 becomes 1000. Text that does not parse becomes NULL, giving a
                // condition such as [Size] > NULL.
                string number = double.TryParse(filter.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numericValue)
                    ? numericValue.ToString("R", CultureInfo.InvariantCulture)
                    : "NULL";
                return $"[{name}] {equality} {number}";
            }

            // The value passes through two literals: O'Brien becomes O''''Brien here, O''Brien in
            // the inner statement, and O'Brien when that statement runs.
            string text = (filter.Value ?? "").Replace("'", "''''");
            // The doubled quotes end up as single quotes in the inner statement. The text is
            // wrapped in % wildcards for LIKE and NOT LIKE, and compared as it is otherwise.
            string pattern = equality.EndsWith("LIKE") ? $"%{text}%" : text;
            // For LIKE with Value ab and Name Site, this gives [Site] LIKE ''%ab%'', which reads
            // as '%ab%' inside the inner statement.
            return $"[{name}] {equality} ''{pattern}''";
        }

        [HttpPost]
        [Route("Download/Filtered")]
        public IHttpActionResult FilteredDownload([FromBody] FilterRow[] filters)
        {
            // Paging is off, so every match is zipped and the logged count equals the number of
            // matched records.
            List<File> files = GetFilteredTable(filters, 0, 0);
            LogDownload(files.Count);
            return ZipFiles(files, "FilteredFiles.zip");
        }

        /// <summary>
        /// Writes one DownloadLog row for the current user with the number of files delivered.
        /// Claims the principal lacks are stored as empty strings, and the timestamp uses server
        /// local time.
        /// </summary>
        private void LogDownload(int files)
        {
            using (AdoDataConnection conn = new AdoDataConnection("systemSettings"))
            {
                // The cast throws InvalidCastException if the request's principal is not a
                // ClaimsPrincipal.
                var claimsPrincipal = (ClaimsPrincipal)User;
                var log = new DownloadLog()
                {
                    User = claimsPrincipal.FindFirst(claim => claim.Type == ClaimTypes.NameIdentifier)?.Value ?? "",
                    Name = claimsPrincipal.FindFirst(claim => claim.Type == ClaimTypes.GivenName)?.Value ?? "",
                    Email = claimsPrincipal.FindFirst(claim => claim.Type == ClaimTypes.Email)?.Value ?? "",
                    Files = files,
                    Timestamp = DateTime.Now,
                };

                new TableOperations<DownloadLog>(conn).AddNewRecord(log);
            }
        }

        /// <summary>
        /// The configured path is read as given and is not joined to RootPath, so a relative value
        /// such as the default ./License.txt resolves against the process's current directory. A
        /// missing file throws; DownloadLicenseFile catches that, while ZipFiles lets it propagate.
        /// </summary>
        private byte[] ReadLicenseFile()
        {
            CategorizedSettingsElementCollection settings = ConfigurationFile.Current.Settings["systemSettings"];
            settings.Add("LicenseFile", @"./License.txt", "License File Included with Data.");

            string path = settings["LicenseFile"].ValueAs<string>(@"./License.txt");
            return System.IO.File.ReadAllBytes(path);
        }

        #endregion
    }
}
