/*
 * Reads every worksheet of a workbook into Sheet objects that hold raw cell values.
 * ExcelDataReader handles .xls files and ClosedXML handles every other extension. The first
 * worksheet row always lands at index 0, so later header lookups see the same shape whatever the
 * source format. Find then picks one of the returned sheets by name prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using ExcelDataReader;

namespace CellTool.Engine.Fenrong;

/// <summary>读原始 Excel（.xls / .xlsx），返回每张表的行列值。</summary>
public static class Book
{
    /// <summary>
    /// Registers the code-page encodings that ExcelDataReader needs for legacy .xls text on .NET.
    /// Any exception is swallowed so the type still initializes.
    /// </summary>
    static Book()
    {
        try { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); } catch { }
    }
    public static List<Sheet> Read(string path)
    {
        // Only the lower-cased extension decides. ".XLS" goes to ExcelDataReader, while .xlsx,
        // .xlsm or anything else goes to ClosedXML.
        return Path.GetExtension(path).ToLowerInvariant() == ".xls"
            ? ReadXls(path) : ReadXlsx(path);
    }

    static List<Sheet> ReadXls(string path)
    {
        var list = new List<Sheet>();
        // FileShare.ReadWrite lets the read go ahead while another process still has the file open
        // for writing.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = ExcelReaderFactory.CreateReader(stream))
        {
            do
            {
                var sheet = new Sheet { Name = reader.Name ?? "" };
                while (reader.Read())
                {
                    var cols = reader.FieldCount;
                    var row = new object?[cols];
                    for (var c = 0; c < cols; c++) row[c] = reader.GetValue(c);
                    sheet.Rows.Add(row!);
                }
                list.Add(sheet);
            } while (reader.NextResult());
        }
        return list;
    }

    static List<Sheet> ReadXlsx(string path)
    {
        var list = new List<Sheet>();
        using (var wb = new XLWorkbook(path))
        {
            foreach (var ws in wb.Worksheets)
            {
                var sheet = new Sheet { Name = ws.Name };
                // Rows and columns run from 1 up to the last used ones, so every row gets the same
                // width and the sheet is a rectangle from A1. An empty sheet yields 0 and adds no
                // rows.
                var lastR = ws.LastRowUsed()?.RowNumber() ?? 0;
                var lastC = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
                for (var r = 1; r <= lastR; r++)
                {
                    var row = new object?[lastC];
                    for (var c = 1; c <= lastC; c++)
                    {
                        var cell = ws.Cell(r, c).Value;
                        row[c - 1] = cell.Type switch
                        {
                            XLDataType.Text => cell.GetText(),
                            XLDataType.Number => cell.GetNumber(),
                            XLDataType.Boolean => cell.GetBoolean(),
                            XLDataType.DateTime => cell.GetDateTime(),
                            XLDataType.TimeSpan => cell.GetTimeSpan(),
                            _ => null
                        };
                    }
                    sheet.Rows.Add(row!);
                }
                list.Add(sheet);
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the first sheet, in workbook order, whose name starts with prefix under
    /// case-sensitive ordinal comparison, or null when none does.
    /// </summary>
    public static Sheet? Find(List<Sheet> sheets, string prefix)
    {
        foreach (var s in sheets)
            if (s.Name.StartsWith(prefix, StringComparison.Ordinal)) return s;
        return null;
    }
}
