/*
 * Writes each unhandled Web API exception to its own UTF-8 file in a Logs folder under the
 * application root. Log supplies a timestamped name builder, and CreateNewDetailLog tries numbered
 * variants of that name until one can be created as a new file. LogDetailsTo then writes the
 * request followed by the exception. DetailLog owns the writer and is disposed right after
 * writing, so the file is flushed and closed before Log returns.
 */
using System;
using System.Web.Hosting;
using System.IO;
using System.Text;
using System.Web.Http.ExceptionHandling;

namespace DisturbanceLibraryWebPortal
{
    public class LocalFileExceptionLogger : ExceptionLogger
    {
        public override void Log(ExceptionLoggerContext context)
        {
            string hostingDirectory = HostingEnvironment.ApplicationPhysicalPath;
            string logPath = Path.Combine(hostingDirectory, "Logs");

            // CreateDirectory has no effect if the folder already exists, so calling it on every
            // exception is fine.
            Directory.CreateDirectory(logPath);

            using (DetailLog logFile = CreateNewDetailLog(BuildDetailFilePath))
            {
                LogDetailsTo(logFile, context);
            }

            string BuildDetailFilePath(int i)
            {
                // Index 0 yields the bare timestamped name, while index 2 inserts ".2" before
                // ".log", so two exceptions in the same second get distinct files. The time is
                // read on each call, so a retry may also fall into a new second.
                string detail = i > 0 ? $"detail-{DateTime.UtcNow:yyyy-MM-ddTHH.mm.ss}.{i}.log" : $"detail-{DateTime.UtcNow:yyyy-MM-ddTHH.mm.ss}.log";
                return Path.Combine(logPath, detail);
            }
        }

        private DetailLog CreateNewDetailLog(Func<int, string> buildFilePath)
        {
            int index = 0;

            // Keeps going until a file is created. An existing name leaves the DetailLog closed
            // and the next index is tried, while any other IO failure escapes from TryOpen and
            // ends the loop.
            while (true)
            {
                string detailPath = buildFilePath(index);
                DetailLog detailedLogFile = new DetailLog(detailPath);

                if (detailedLogFile.IsOpen)
                    return detailedLogFile;

                index++;
            }
        }

        private void LogDetailsTo(DetailLog logFile, ExceptionLoggerContext context)
        {
            Exception exception = context.Exception;

            string errorDetailsMessage = $"[Error]{Environment.NewLine}{exception}";

            logFile.Log("[Request]");
            logFile.Log(context.Request.ToString());
            logFile.Log(string.Empty);

            logFile.Log(errorDetailsMessage);
        }

        // Represents a log file containing information about an exception.
        private class DetailLog : IDisposable
        {
            public string Path { get; }
            public bool IsOpen => Writer != null;

            private TextWriter Writer { get; }
            private bool IsDisposed { get; set; }

            public DetailLog(string path)
            {
                Path = path;
                Writer = TryOpen(path);
            }

            public void Log(string message)
            {
                if (!IsOpen)
                    return;

                Writer.WriteLine(message);
            }

            public void Dispose()
            {
                if (IsDisposed)
                    return;

                try
                {
                    // Writer is null when the file could not be opened, hence the null-conditional
                    // call.
                    Writer?.Dispose();
                }
                finally
                {
                    IsDisposed = true;
                }
            }

            private TextWriter TryOpen(string path)
            {
                try
                {
                    FileStream stream = new FileStream(path, FileMode.CreateNew);
                    return new StreamWriter(stream, new UTF8Encoding(false));
                }
                catch (IOException)
                {
                    // CreateNew throws IOException when the file already exists. Only that case is
                    // treated as a name collision and returns null; other IO errors are rethrown.
                    if (!File.Exists(path))
                        throw;

                    return null;
                }
            }
        }
    }
}
