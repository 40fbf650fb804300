// Stand-in for GSF.Data.Model: model attributes and the table operations that build SQL from a
// model class (table named by the class, columns by its public properties).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace GSF.Data.Model
{
    // Writes the name of the class or property in [brackets].
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class UseEscapedNameAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(bool isIdentity) => IsIdentity = isIdentity;

        public bool IsIdentity { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParentKeyAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the model type, while GSF keeps it on the attribute as its Model.
        /// </summary>
        public ParentKeyAttribute(Type model)
        {
        }
    }

    // A claim that the user must hold for the verb on the model.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ClaimAttribute : Attribute
    {
        public ClaimAttribute(string verb, string claimType, string claimValue)
        {
            Verb = verb;
            ClaimType = claimType;
            ClaimValue = claimValue;
        }

        public string Verb { get; }
        public string ClaimType { get; }
        public string ClaimValue { get; }
    }

    public class TableOperations<T> where T : class, new()
    {
        private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties();
        private static readonly string s_tableName = Escape(typeof(T));
        private readonly AdoDataConnection m_connection;

        public TableOperations(AdoDataConnection connection) => m_connection = connection;

        public static string Escape(MemberInfo member) => member.IsDefined(typeof(UseEscapedNameAttribute)) ? $"[{member.Name}]" : member.Name;

        public int QueryRecordCount() => Convert.ToInt32(m_connection.RetrieveData($"SELECT COUNT(*) FROM {s_tableName}").Rows[0][0]);

        public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object[] parameters) =>
            m_connection.RetrieveData($"SELECT * FROM {s_tableName} WHERE {filterExpression}", parameters).Select().Select(LoadRecord);

        public T QueryRecordWhere(string filterExpression, params object[] parameters) => QueryRecordsWhere(filterExpression, parameters).FirstOrDefault();

        // An identity primary key is left to the database.
        public void AddNewRecord(T record)
        {
            PropertyInfo[] columns = s_properties.Where(property => !(property.GetCustomAttribute<PrimaryKeyAttribute>()?.IsIdentity ?? false)).ToArray();
            string names = string.Join(", ", columns.Select(Escape));
            string values = string.Join(", ", columns.Select((column, i) => $"{{{i}}}"));
            m_connection.RetrieveData($"INSERT INTO {s_tableName} ({names}) VALUES ({values})", columns.Select(column => column.GetValue(record)).ToArray());
        }

        public T LoadRecord(DataRow row)
        {
            T record = new T();

            foreach (PropertyInfo property in s_properties.Where(property => row.Table.Columns.Contains(property.Name) && !row.IsNull(property.Name)))
                property.SetValue(record, Convert.ChangeType(row[property.Name], property.PropertyType));

            return record;
        }
    }
}
