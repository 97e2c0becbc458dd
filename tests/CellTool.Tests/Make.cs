/*
 * Helpers that give each test a fresh folder under the temp directory and write small workbooks
 * with ClosedXML from plain rows of cells.
 */
using ClosedXML.Excel;

namespace CellTool.Tests;

/// <summary>Input that the tests make for themselves: temporary folders and small workbooks.</summary>
internal static class Make
{
    public static string Folder(string name = "data")
    {
        // A new GUID for each call keeps tests apart, so one test's files never appear in another
        // test's folder. name lets a test choose the folder name that a job reports, such as 批次1.
        var dir = Path.Combine(Path.GetTempPath(), "celltool-tests", Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static object?[] Row(params object?[] cells) => cells;

    public static string Workbook(string path, params (string Name, IList<object?[]> Rows)[] sheets)
    {
        using var wb = new XLWorkbook();
        foreach (var (name, rows) in sheets)
        {
            var ws = wb.AddWorksheet(name);
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = rows[r][c] switch
                    {
                        null => Blank.Value,
                        string s => s,
                        TimeSpan t => t,
                        DateTime d => d,
                        var v => Convert.ToDouble(v)
                    };
        }
        wb.SaveAs(path);
        return path;
    }

    /// <summary>A workbook that no reader of this program recognises.</summary>
    public static string Other(string path) =>
        Workbook(path, ("Sheet1", new[] { Row("备注"), Row("没有数据") }));
}
