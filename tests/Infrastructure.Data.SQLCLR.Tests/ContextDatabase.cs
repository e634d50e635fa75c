/*
 * Gives each test its own SQLite file in the temp folder, built by running Schema.sql and
 * published through SQLCLR_CONTEXT_DATABASE, which the SqlConnection class reads on Open. Tests
 * add rows with Execute and read SqlType columns with Value. Dispose clears the variable and
 * deletes the file, so functions must be called and their rows read inside the using block.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

// SQLCLR_CONTEXT_DATABASE is process-wide: the tests that set it run one at a time.
[CollectionDefinition("Context database", DisableParallelization = true)]
public class ContextDatabaseCollection
{
}

// A fresh SQLite database made from Schema.sql, named by SQLCLR_CONTEXT_DATABASE until disposed.
public sealed class ContextDatabase : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"sqlclr-{Guid.NewGuid():N}.db");

    public ContextDatabase()
    {
        Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        Environment.SetEnvironmentVariable("SQLCLR_CONTEXT_DATABASE", _path);
    }

    public void Execute(string sql)
    {
        // Pooling is off so no handle stays open on the file after the connection closes, which
        // lets Dispose delete it.
        using (var connection = new SqliteConnection($"Data Source={_path};Pooling=False"))
        {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    // The CLR value of a column's SqlType, null for a SQL NULL.
    public static object Value(object sqlValue) =>
        ((INullable)sqlValue).IsNull ? null : sqlValue.GetType().GetProperty("Value").GetValue(sqlValue);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SQLCLR_CONTEXT_DATABASE", null);
        File.Delete(_path);
    }
}
