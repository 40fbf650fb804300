// Stand-in for GSF.PQDS: reads a PQDS file (CSV: metadata rows "key,value,unit,description", then a
// header row "waveform-timestamp,<channel>,..." and numeric rows).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GSF.PQDS
{
    public class PQDSFile
    {
        public Dictionary<string, string> MetaData { get; } = new Dictionary<string, string>();

        // Each column's values under its name.
        public Dictionary<string, List<double>> Data { get; } = new Dictionary<string, List<double>>();

        public static PQDSFile Read(string path)
        {
            PQDSFile file = new PQDSFile();
            string[] columns = null;

            foreach (string line in System.IO.File.ReadLines(path).Where(line => line.Trim() != ""))
            {
                string[] fields = line.Split(',').Select(field => field.Trim()).ToArray();

                if (columns != null)
                {
                    for (int i = 0; i < columns.Length; i++)
                        file.Data[columns[i]].Add(double.Parse(fields[i], CultureInfo.InvariantCulture));
                }
                else if (fields[0] == "waveform-timestamp")
                {
                    columns = fields;

                    foreach (string column in columns)
                        file.Data[column] = new List<double>();
                }
                else
                {
                    file.MetaData[fields[0]] = fields.Length > 1 ? fields[1] : "";
                }
            }

            return file;
        }
    }
}
