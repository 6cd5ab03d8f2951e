/*
 * Turns a DataTable into one of four file formats and writes it to a path. WriteAsync maps the
 * output name to an extension with Extension, then dispatches on that extension to Csv, Json, Html
 * or Excel, so names match without regard to case. CSV, HTML and the fallback cases of JSON and
 * Excel render values through Format, which gives culture-independent text, so a file reads the
 * same under any machine locale. JSON keeps numbers, booleans and nulls typed, Excel keeps numbers
 * and dates typed, and the workbook is saved by ClosedXML straight to the path.
 */
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;

namespace CALSAVO.Core.Services;

/// <summary>The built-in outputs: the merged table as CSV, JSON, HTML or an Excel workbook.</summary>
public static class OutputWriters
{
    /// <summary>
    /// The names WriteAsync accepts, in display order; Extension matches them without regard to
    /// case, so "excel" works as well as "Excel".
    /// </summary>
    public static readonly string[] BuiltIn = ["CSV", "JSON", "HTML", "Excel"];

    /// <summary>
    /// The true argument makes the encoding emit a byte order mark, which lets spreadsheet programs
    /// opening the CSV recognise it as UTF-8 rather than guessing a local code page.
    /// </summary>
    private static readonly Encoding Utf8WithBom = new UTF8Encoding(true);

    /// <summary>The file extension of a built-in output, or null when the name is not one.</summary>
    public static string? Extension(string output) => output.ToUpperInvariant() switch
    {
        "CSV" => "csv",
        "JSON" => "json",
        "HTML" => "html",
        "EXCEL" => "xlsx",
        _ => null
    };

    /// <exception cref="ArgumentException">The output is not a built-in one.</exception>
    public static async Task WriteAsync(string output, DataTable data, string title, string path, CancellationToken cancellationToken)
    {
        // Dispatching on the extension rather than the raw name lets any casing that Extension
        // accepts reach a writer; a null extension falls to the default case.
        switch (Extension(output))
        {
            // CSV is the only text output written with a byte order mark.
            case "csv": await File.WriteAllTextAsync(path, Csv(data), Utf8WithBom, cancellationToken); break;
            // Json already returns encoded UTF-8 bytes, so they are written unchanged.
            case "json": await File.WriteAllBytesAsync(path, Json(data), cancellationToken); break;
            case "html": await File.WriteAllTextAsync(path, Html(data, title), cancellationToken); break;
            // ClosedXML saves synchronously here and the cancellation token is not passed on.
            case "xlsx": Excel(data, path); break;
            default: throw new ArgumentException($"{output} is not a built-in output.", nameof(output));
        }
    }

    /// <summary>A value as text: invariant numbers, ISO dates, hex bytes, empty for NULL.</summary>
    public static string Format(object? value) => value switch
    {
        null or DBNull => string.Empty,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Builds CSV with a header line of column names and then one line per row, every line ended by
    /// CRLF.
    /// </summary>
    private static string Csv(DataTable data)
    {
        // A field is quoted only when it holds a comma, a double quote or a line break, and inner
        // quotes are doubled: a,"b" becomes "a,""b""".
        static string Field(string text) => text.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;

        var csv = new StringBuilder();
        csv.Append(string.Join(",", data.Columns.Cast<DataColumn>().Select(c => Field(c.ColumnName)))).Append("\r\n");
        foreach (DataRow row in data.Rows)
        {
            // Every value goes through Format, so NULL becomes an empty field and 1.5 stays 1.5
            // under any culture.
            csv.Append(string.Join(",", row.ItemArray.Select(v => Field(Format(v))))).Append("\r\n");
        }
        return csv.ToString();
    }

    /// <summary>
    /// Writes the rows as an indented JSON array holding one object per row, keyed by column name.
    /// </summary>
    private static byte[] Json(DataTable data)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes it, before the stream is read by
        // ToArray.
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartArray();
            foreach (DataRow row in data.Rows)
            {
                json.WriteStartObject();
                foreach (DataColumn column in data.Columns)
                {
                    json.WritePropertyName(column.ColumnName);
                    switch (row[column])
                    {
                        case DBNull: json.WriteNullValue(); break;
                        case bool b: json.WriteBooleanValue(b); break;
                        // Every integer type that fits in a long is widened to long; ulong has its
                        // own case because values above long.MaxValue would not fit.
                        case sbyte or byte or short or ushort or int or uint or long:
                            json.WriteNumberValue(Convert.ToInt64(row[column], CultureInfo.InvariantCulture)); break;
                        case ulong u: json.WriteNumberValue(u); break;
                        case decimal m: json.WriteNumberValue(m); break;
                        // NaN and the infinities have no JSON number form, so they skip this case
                        // and reach the last one, which writes them as text such as "NaN" via
                        // Format.
                        case float or double when double.IsFinite(Convert.ToDouble(row[column], CultureInfo.InvariantCulture)):
                            json.WriteNumberValue(Convert.ToDouble(row[column], CultureInfo.InvariantCulture)); break;
                        // Utf8JsonWriter writes DateTime and DateTimeOffset in ISO 8601 form, not
                        // in the space-separated layout of Format.
                        case DateTime d: json.WriteStringValue(d); break;
                        case DateTimeOffset d: json.WriteStringValue(d); break;
                        // Byte arrays become Base64 here, unlike the 0x-prefixed hex that Format
                        // gives.
                        case byte[] bytes: json.WriteBase64StringValue(bytes); break;
                        // Anything else, such as DateOnly, TimeOnly, Guid or string, is written as
                        // its Format text.
                        case var value: json.WriteStringValue(Format(value)); break;
                    }
                }
                json.WriteEndObject();
            }
            json.WriteEndArray();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Builds a self-contained HTML page with the title as heading and the table below it; every
    /// title, column name and value is HTML-encoded through E, so markup inside data shows as text.
    /// </summary>
    private static string Html(DataTable data, string title)
    {
        static string E(string text) => WebUtility.HtmlEncode(text);

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>").Append(E(title)).Append("</title>\n")
            .Append("<style>body{font-family:sans-serif}table{border-collapse:collapse}th,td{border:1px solid #ccc;padding:4px 8px;text-align:left}th{background:#eee}</style>\n")
            .Append("</head>\n<body>\n<h1>").Append(E(title)).Append("</h1>\n<table>\n<thead><tr>");
        foreach (DataColumn column in data.Columns) html.Append("<th>").Append(E(column.ColumnName)).Append("</th>");
        html.Append("</tr></thead>\n<tbody>\n");
        foreach (DataRow row in data.Rows)
        {
            html.Append("<tr>");
            foreach (var value in row.ItemArray) html.Append("<td>").Append(E(Format(value))).Append("</td>");
            html.Append("</tr>\n");
        }
        html.Append("</tbody>\n</table>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>
    /// Writes the table to one sheet named Result, with header names in row 1 and data from row 2,
    /// using ClosedXML's one-based row and column numbers.
    /// </summary>
    private static void Excel(DataTable data, string path)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Result");
        for (var c = 0; c < data.Columns.Count; c++)
        {
            sheet.Cell(1, c + 1).Value = data.Columns[c].ColumnName;
        }
        for (var r = 0; r < data.Rows.Count; r++)
        {
            for (var c = 0; c < data.Columns.Count; c++)
            {
                // Data row r lands in sheet row r + 2, one below the header, and column c in sheet
                // column c + 1.
                sheet.Cell(r + 2, c + 1).Value = CellValue(data.Rows[r][c]);
            }
        }

        // A table is created only when there is at least one data row and one column; otherwise
        // just the header row is bolded. For 3 rows and 2 columns the range is A1:B4.
        if (data.Rows.Count > 0 && data.Columns.Count > 0)
        {
            sheet.Range(1, 1, data.Rows.Count + 1, data.Columns.Count).CreateTable("Result");
        }
        else
        {
            sheet.Row(1).Style.Font.Bold = true;
        }
        // Widths are fitted after all values are in, so they reflect the data as well as the
        // headers.
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
    }

    /// <summary>
    /// NULL stays blank, dates stay dates, DateOnly becomes midnight of its day, TimeOnly becomes a
    /// time span, every numeric type becomes double, and other values fall back to their Format
    /// text.
    /// </summary>
    private static XLCellValue CellValue(object value) => value switch
    {
        DBNull => Blank.Value,
        bool b => b,
        string s => s,
        DateTime d => d,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeSpan t => t,
        TimeOnly t => t.ToTimeSpan(),
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
            => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        _ => Format(value)
    };
}
