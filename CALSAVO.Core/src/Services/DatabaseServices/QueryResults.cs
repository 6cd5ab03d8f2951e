using System.Data;
using System.Data.Common;

namespace CALSAVO.Core.Services.DatabaseServices;

/// <summary>Reads the first result of a query into a DataTable, one column per field.</summary>
internal static class QueryResults
{
    /// <summary>Opens the connection and reads the first column of the query's rows, such as the names of a server's databases.</summary>
    public static async Task<List<string>> ReadNamesAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
        => (await ReadAsync(connection, sql, cancellationToken)).Rows.Cast<DataRow>().Select(row => (string)row[0]).ToList();

    /// <summary>Opens the connection and runs the query.</summary>
    public static async Task<DataTable> ReadAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var table = new DataTable();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // A query may name two columns alike (SELECT a.id, b.id); the second one gets a suffix
            var name = string.IsNullOrEmpty(reader.GetName(i)) ? $"Column{i + 1}" : reader.GetName(i);
            var unique = name;
            for (var n = 2; table.Columns.Contains(unique); n++) unique = $"{name}_{n}";
            table.Columns.Add(unique, reader.GetFieldType(i));
        }

        var rows = new List<object[]>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            rows.Add(values);
        }

        // SQLite types each value, not its column (the reader tells the first row's type): a column whose values differ in type holds objects
        foreach (DataColumn column in table.Columns)
        {
            if (rows.Any(row => row[column.Ordinal] is not (null or DBNull) && row[column.Ordinal].GetType() != column.DataType)) column.DataType = typeof(object);
        }
        foreach (var values in rows) table.Rows.Add(values);
        return table;
    }
}
