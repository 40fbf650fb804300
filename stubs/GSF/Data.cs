// Stand-in for GSF.Data: an ADO.NET connection made from the ConnectionString and
// DataProviderString ("AssemblyName={...}; ConnectionType=...") of a settings category.
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GSF.Configuration;

namespace GSF.Data
{
    public class AdoDataConnection : IDisposable
    {
        private readonly IDbConnection m_connection;

        public AdoDataConnection(string settingsCategory)
        {
            CategorizedSettingsElementCollection settings = ConfigurationFile.Current.Settings[settingsCategory];
            string provider = settings["DataProviderString"].Value;
            string assemblyName = Regex.Match(provider, @"AssemblyName=\{([^}]*)\}").Groups[1].Value;
            string typeName = Regex.Match(provider, @"ConnectionType=([^;]*)").Groups[1].Value.Trim();

            m_connection = (IDbConnection)Activator.CreateInstance(Assembly.Load(assemblyName).GetType(typeName, true));
            m_connection.ConnectionString = settings["ConnectionString"].Value;
            m_connection.Open();
        }

        // {0}, {1}, ... in the text become parameters carrying the given values.
        public DataTable RetrieveData(string sqlFormat, params object[] parameters)
        {
            using (IDbCommand command = m_connection.CreateCommand())
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    IDbDataParameter parameter = command.CreateParameter();
                    parameter.ParameterName = $"@p{i}";
                    parameter.Value = parameters[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }

                command.CommandText = string.Format(sqlFormat, Enumerable.Range(0, parameters.Length).Select(i => (object)$"@p{i}").ToArray());

                using (IDataReader reader = command.ExecuteReader())
                {
                    DataTable table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
        }

        public void Dispose() => m_connection.Dispose();
    }
}
