// Stands in for SQL Server's context connection: the System.Data.SqlClient members that
// UserDefinedFunctions.cs calls, over the SQLite database file named by SQLCLR_CONTEXT_DATABASE.
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal SqliteConnection Connection { get; private set; }

        /// <summary>
        /// The connection string is ignored here, while the real SqlConnection parses it; Open
        /// always reaches the file named by SQLCLR_CONTEXT_DATABASE.
        /// </summary>
        public SqlConnection(string connectionString)
        {
        }

        public void Open()
        {
            var database = Environment.GetEnvironmentVariable("SQLCLR_CONTEXT_DATABASE");
            if (string.IsNullOrEmpty(database))
                throw new InvalidOperationException("The context connection needs SQLCLR_CONTEXT_DATABASE, the path of the SQLite database made from Schema.sql.");

            Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            Connection.Open();

            // T-SQL that SQLite lacks: the [dbo] schema, YEAR(), MONTH(), GETDATE() and DATEADD(MM, n, date);
            // ExecuteReader turns ISNULL( into IFNULL( and quotes DATEADD's date part.
            using (var attach = Connection.CreateCommand())
            {
                attach.CommandText = "ATTACH DATABASE $database AS dbo";
                attach.Parameters.AddWithValue("$database", database);
                attach.ExecuteNonQuery();
            }
            Connection.CreateFunction("YEAR", (string date) => DateTime.Parse(date, CultureInfo.InvariantCulture).Year);
            Connection.CreateFunction("MONTH", (string date) => DateTime.Parse(date, CultureInfo.InvariantCulture).Month);
            Connection.CreateFunction("GETDATE", () => DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
            Connection.CreateFunction("DATEADD", (string datePart, int number, string date) => datePart == "MM"
                ? DateTime.Parse(date, CultureInfo.InvariantCulture).AddMonths(number).ToString(DateFormat, CultureInfo.InvariantCulture)
                : throw new NotSupportedException($"DATEADD({datePart}, ...) is not carried by the stand-in."));
        }

        public void Dispose() => Connection?.Dispose();
    }

    public class SqlCommand : IDisposable
    {
        private readonly string _commandText;
        private readonly SqlConnection _connection;

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlCommand(string commandText, SqlConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
        }

        public SqlDataReader ExecuteReader()
        {
            var command = _connection.Connection.CreateCommand();
            command.CommandText = Regex.Replace(Regex.Replace(_commandText, @"\bISNULL\(", "IFNULL("), @"\bDATEADD\((\w+),", "DATEADD('$1',");
            foreach (var parameter in Parameters.Items)
                command.Parameters.AddWithValue(parameter.ParameterName, ToSqlite(parameter.Value));
            return new SqlDataReader(command.ExecuteReader());
        }

        private static object ToSqlite(object value)
        {
            if (value is INullable nullable)
                return nullable.IsNull ? DBNull.Value : ToSqlite(value.GetType().GetProperty("Value").GetValue(value));
            if (value is Guid guid) return guid.ToString("D");
            if (value is DateTime dateTime) return dateTime.ToString(SqlConnection.DateFormat, CultureInfo.InvariantCulture);
            return value ?? DBNull.Value;
        }

        public void Dispose()
        {
        }
    }

    public class SqlParameterCollection
    {
        internal List<SqlParameter> Items { get; } = new List<SqlParameter>();

        /// <summary>
        /// The SqlDbType is dropped here, while the real collection sets it on the parameter;
        /// ExecuteReader converts each Value by its CLR type alone.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            var parameter = new SqlParameter { ParameterName = parameterName };
            Items.Add(parameter);
            return parameter;
        }
    }

    public class SqlParameter
    {
        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public object this[int i] => _reader[i];

        public bool Read() => _reader.Read();

        public bool IsDBNull(int i) => _reader.IsDBNull(i);

        public string GetString(int i) => _reader.GetString(i);

        /// <summary>
        /// The GUID is parsed from the column's text, as the SQLite file stores it; the real reader
        /// reads a uniqueidentifier value and throws on a text column.
        /// </summary>
        public Guid GetGuid(int i) => Guid.Parse(_reader.GetString(i));

        public SqlGuid GetSqlGuid(int i) => IsDBNull(i) ? SqlGuid.Null : new SqlGuid(GetGuid(i));

        public SqlString GetSqlString(int i) => IsDBNull(i) ? SqlString.Null : new SqlString(_reader.GetString(i));

        public SqlByte GetSqlByte(int i) => IsDBNull(i) ? SqlByte.Null : new SqlByte(Convert.ToByte(_reader[i]));

        public SqlInt16 GetSqlInt16(int i) => IsDBNull(i) ? SqlInt16.Null : new SqlInt16(Convert.ToInt16(_reader[i]));

        public SqlInt32 GetSqlInt32(int i) => IsDBNull(i) ? SqlInt32.Null : new SqlInt32(Convert.ToInt32(_reader[i]));

        public SqlBoolean GetSqlBoolean(int i) => IsDBNull(i) ? SqlBoolean.Null : new SqlBoolean(Convert.ToBoolean(_reader[i]));

        public SqlDouble GetSqlDouble(int i) => IsDBNull(i) ? SqlDouble.Null : new SqlDouble(Convert.ToDouble(_reader[i], CultureInfo.InvariantCulture));

        public SqlDecimal GetSqlDecimal(int i) => IsDBNull(i) ? SqlDecimal.Null : new SqlDecimal(Convert.ToDecimal(_reader[i], CultureInfo.InvariantCulture));

        public SqlDateTime GetSqlDateTime(int i) => IsDBNull(i) ? SqlDateTime.Null : new SqlDateTime(DateTime.Parse(_reader.GetString(i), CultureInfo.InvariantCulture));

        public void Dispose() => _reader.Dispose();
    }
}
