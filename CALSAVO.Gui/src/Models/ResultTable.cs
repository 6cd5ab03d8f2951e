/*
 * Copies a DataTable into plain arrays of display values and keeps the column names in order. From
 * is the only way to build one. Each cell goes through ToDisplayValue, which maps DBNull to null
 * and turns byte arrays into shortened hex.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CALSAVO.Gui.Models;

/// <summary>
/// Display-ready rows from a data table: binary columns come back as hex text rather than a
/// wall of bytes.
/// </summary>
public sealed class ResultTable
{
    /// <summary>
    /// Caps the preview at 32 bytes, which is 64 hex digits.
    /// </summary>
    private const int MAX_BINARY_PREVIEW_BYTES = 32;

    private ResultTable(IReadOnlyList<string> columns, IReadOnlyList<object?[]> rows)
    {
        Columns = columns;
        Rows = rows;
    }

    public IReadOnlyList<string> Columns { get; }

    public IReadOnlyList<object?[]> Rows { get; }

    public static ResultTable From(DataTable table)
    {
        var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        var rows = new List<object?[]>(table.Rows.Count);
        foreach (DataRow row in table.Rows)
        {
            var display = new object?[columns.Count];
            for (var i = 0; i < display.Length; i++)
                display[i] = ToDisplayValue(row[i]);
            rows.Add(display);
        }

        return new ResultTable(columns, rows);
    }

    private static object? ToDisplayValue(object? value)
    {
        if (value is DBNull)
            return null;
        // A 40-byte array gives "0x", 64 hex digits and "…". A 32-byte array has no ellipsis, and
        // an empty array gives just "0x".
        if (value is byte[] bytes)
            return "0x" + Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, MAX_BINARY_PREVIEW_BYTES)) +
                   (bytes.Length > MAX_BINARY_PREVIEW_BYTES ? "…" : string.Empty);
        return value;
    }
}
