/*
 * Checks the audit functions of UserDefinedFunctions against three seeded log rows, once in
 * vfin_AuditLogs and once in vfin_AuditTrails. Every call sits inside the using block of the
 * context database that Seed returns. Results are read back through Program.Rows, and their
 * SqlType columns are unwrapped with Value. The plain finders are asserted to give one row a log
 * with its XML narration turned into text, and the flattened finders one row a changed column.
 * Each finder is also narrowed by date range, user name or id.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;
using static ContextDatabase;

[Collection("Context database")]
public class AuditTests
{
    private static readonly Guid LogA = new Guid("a0000000-0000-0000-0000-00000000000a");
    private static readonly Guid LogB = new Guid("a0000000-0000-0000-0000-00000000000b");
    private static readonly Guid LogC = new Guid("a0000000-0000-0000-0000-00000000000c");
    private const string Record = "22222222-2222-2222-2222-222222222222";
    private static readonly DateTime Start = new DateTime(2026, 1, 1), April = new DateTime(2026, 4, 1), End = new DateTime(2026, 12, 31);

    // What XmlSerializer writes for the file's AuditInfoWrapper.
    private static string Narration(params string[] columns)
    {
        var wrapper = new UserDefinedFunctions.AuditInfoWrapper
        {
            TableName = "vfin_LoanCases", EventType = "Modified", RecordID = Record,
            AuditInfoCollection = columns.Select(column => new UserDefinedFunctions.AuditInfo { ColumnName = column, OriginalValue = "1", NewValue = "2" }).ToList(),
        };
        var writer = new StringWriter();
        new XmlSerializer(typeof(UserDefinedFunctions.AuditInfoWrapper)).Serialize(writer, wrapper);
        return writer.ToString();
    }

    // A: jdoe in March, two changes; B: asmith in May, one change; C: asmith in May, not XML.
    private static ContextDatabase Seed(string table)
    {
        var database = new ContextDatabase();
        // Against Start (1 Jan), April (1 Apr) and End (31 Dec), a range from Start holds all
        // three logs, while one from April drops A, dated 1 March.
        var rows = new[] { (LogA, "jdoe", "2026-03-01", Narration("Status", "Remarks")), (LogB, "asmith", "2026-05-01", Narration("Status")), (LogC, "asmith", "2026-05-02", "plain text") };
        foreach (var (id, user, date, narration) in rows)
        {
            // vfin_AuditTrails takes no table name or record id, so its rows have two fewer
            // values; the user name fills two columns in either table.
            database.Execute(table == "vfin_AuditLogs"
                ? $"INSERT INTO vfin_AuditLogs VALUES ('{id}', 'Modified', 'vfin_LoanCases', '{Record}', '{narration}', '{user}', '{user}', '{date} 10:00:00.000')"
                : $"INSERT INTO vfin_AuditTrails VALUES ('{id}', 'Modified', '{narration}', '{user}', '{user}', '{date} 10:00:00.000')");
        }
        return database;
    }

    /// <summary>
    /// Program.Rows takes the column list and FillRow of the function named here, so the ById and
    /// ByUserName variants are read with their base function's columns. The array keeps row order,
    /// which the assertions compare too.
    /// </summary>
    private static Guid[] Ids(System.Collections.IEnumerable items, string function, string idColumn) =>
        Program.Rows(function, items).Select(row => (Guid)Value(row[idColumn])).ToArray();

    [Fact]
    public void FindAuditLogsFlattensTheNarrationOfTheSelectedLogs()
    {
        using (Seed("vfin_AuditLogs"))
        {
            var rows = Program.Rows("FindAuditLogs", UserDefinedFunctions.FindAuditLogs(Start, End));

            Assert.Equal(3, rows.Count);
            // Each changed column becomes one "ColumnName: …, OriginalValue: …, NewValue: …," line
            // ending in a newline, in the order the XML lists them.
            Assert.Equal($"ColumnName: Status, OriginalValue: 1, NewValue: 2,{Environment.NewLine}ColumnName: Remarks, OriginalValue: 1, NewValue: 2,{Environment.NewLine}",
                Value(rows.Single(row => LogA.Equals(Value(row["AuditLogId"])))["AdditionalNarration"]));
            // A narration that is not XML gives an empty string, not NULL or an error.
            Assert.Equal("", Value(rows.Single(row => LogC.Equals(Value(row["AuditLogId"])))["AdditionalNarration"]));
            Assert.Equal(new[] { LogB, LogC }, Ids(UserDefinedFunctions.FindAuditLogs(April, End), "FindAuditLogs", "AuditLogId"));
            Assert.Equal(new[] { LogA }, Ids(UserDefinedFunctions.FindAuditLogsByUserName("jdoe", Start, End), "FindAuditLogs", "AuditLogId"));
            Assert.Equal(new[] { LogB }, Ids(UserDefinedFunctions.FindAuditLogsById(LogB), "FindAuditLogs", "AuditLogId"));
        }
    }

    [Fact]
    public void FindFlattenedAuditLogsGivesARowPerChangedColumn()
    {
        using (Seed("vfin_AuditLogs"))
        {
            var rows = Program.Rows("FindFlattenedAuditLogs", UserDefinedFunctions.FindFlattenedAuditLogsById(LogA));

            Assert.Equal(new[] { "Status", "Remarks" }, rows.Select(row => Value(row["ColumnName"])));
            Assert.All(rows, row => Assert.Equal(new Guid(Record), Value(row["RecordID"])));
            Assert.Equal("2", Value(rows[0]["NewValue"]));
            // A's two changed columns give it two rows and B's one column gives it one row, while
            // C's plain-text narration gives none.
            Assert.Equal(new[] { LogA, LogA, LogB }, Ids(UserDefinedFunctions.FindFlattenedAuditLogs(Start, End), "FindFlattenedAuditLogs", "AuditLogId"));
            Assert.Equal(new[] { LogB }, Ids(UserDefinedFunctions.FindFlattenedAuditLogs(April, End), "FindFlattenedAuditLogs", "AuditLogId"));
            Assert.Equal(new[] { LogB }, Ids(UserDefinedFunctions.FindFlattenedAuditLogsByUserName("asmith", Start, End), "FindFlattenedAuditLogs", "AuditLogId"));
            Assert.Empty(UserDefinedFunctions.FindFlattenedAuditLogsById(LogC));
        }
    }

    [Fact]
    public void FindFlattenedAuditTrailsGivesARowPerChangedColumn()
    {
        using (Seed("vfin_AuditTrails"))
        {
            var rows = Program.Rows("FindFlattenedAuditTrails", UserDefinedFunctions.FindFlattenedAuditTrailsById(LogA));

            Assert.Equal(new[] { "Status", "Remarks" }, rows.Select(row => Value(row["ColumnName"])));
            Assert.Equal("1", Value(rows[0]["OriginalValue"]));
            Assert.Equal("jdoe", Value(rows[0]["CreatedBy"]));
            Assert.Equal(new[] { LogA, LogA, LogB }, Ids(UserDefinedFunctions.FindFlattenedAuditTrails(Start, End), "FindFlattenedAuditTrails", "AuditTrailId"));
            Assert.Equal(new[] { LogB }, Ids(UserDefinedFunctions.FindFlattenedAuditTrails(April, End), "FindFlattenedAuditTrails", "AuditTrailId"));
            Assert.Equal(new[] { LogB }, Ids(UserDefinedFunctions.FindFlattenedAuditTrailsByUserName("asmith", Start, End), "FindFlattenedAuditTrails", "AuditTrailId"));
            Assert.Empty(UserDefinedFunctions.FindFlattenedAuditTrailsById(LogC));
        }
    }
}
