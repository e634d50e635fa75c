// Stands in for SQL Server's part: calls a [SqlFunction] of UserDefinedFunctions as
// `SELECT * FROM dbo.<FunctionName>(...)` would, and prints its rows tab-separated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Server;

public static class Program
{
    public static int Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        var function = args.Length == 0 ? null : typeof(UserDefinedFunctions).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == args[0] && m.GetCustomAttribute<SqlFunctionAttribute>() != null);
        if (function == null)
        {
            Console.Error.WriteLine($"Unknown function '{args.FirstOrDefault()}': usage: SqlServer <FunctionName> [arg ...]");
            return 1;
        }

        var parameters = function.GetParameters();
        // Parameters with no argument on the command line take their declared default value,
        // whereas a function call in SQL Server has every argument written out.
        var values = parameters.Select((p, i) => i + 1 < args.Length ? Convert(args[i + 1], p.ParameterType) : p.DefaultValue).ToArray();
        var result = function.Invoke(null, values);

        var attribute = function.GetCustomAttribute<SqlFunctionAttribute>();
        if (attribute.FillRowMethodName == null)
        {
            Console.WriteLine(Format(result));
            return 0;
        }

        var columns = Columns(attribute);
        Console.WriteLine(string.Join("\t", columns));
        // Rows gathers every row before the first one is printed, whereas SQL Server streams a
        // table-valued function's rows as it enumerates them.
        foreach (var row in Rows(function.Name, (IEnumerable)result))
            Console.WriteLine(string.Join("\t", columns.Select(column => Format(row[column]))));

        return 0;
    }

    // Reads a table-valued function's items as SQL Server does: one call of its FillRow method an item,
    // the out values named by the columns of its TableDefinition.
    public static List<Dictionary<string, object>> Rows(string functionName, IEnumerable items)
    {
        var attribute = typeof(UserDefinedFunctions).GetMethod(functionName).GetCustomAttribute<SqlFunctionAttribute>();
        var columns = Columns(attribute);
        var fillRow = typeof(UserDefinedFunctions).GetMethod(attribute.FillRowMethodName);
        var rows = new List<Dictionary<string, object>>();
        foreach (var item in items)
        {
            var values = new object[columns.Length + 1];
            values[0] = item;
            fillRow.Invoke(null, values);
            rows.Add(columns.Select((column, i) => KeyValuePair.Create(column, values[i + 1])).ToDictionary());
        }

        return rows;
    }

    private static string[] Columns(SqlFunctionAttribute attribute) =>
        Regex.Split(attribute.TableDefinition, @",(?![^(]*\))").Select(column => column.Trim().Split(' ')[0]).ToArray();

    private static object Convert(string arg, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(bool)) return arg == "1";
        if (type == typeof(Guid)) return Guid.Parse(arg);
        if (type == typeof(DateTime)) return DateTime.ParseExact(arg, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
    }

    private static string Format(object value)
    {
        if (value is INullable nullable && nullable.IsNull) return "NULL";
        if (value is SqlDateTime dateTime) return dateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.fff");
        return $"{value}";
    }
}
