/*
 * Builds and exports the cell selections of a table. ExtendRange and ExtendSelection turn anchor
 * and target positions into lists of rows or of (row, column) cells, and MoveIndexToBoundary picks
 * the index a move jumps to. Export writes selected cells as tab-separated text. ToHtmlTable wraps
 * rows in the Windows HTML clipboard format and is used when NeedsHtml finds line breaks in a
 * cell. Each cell passes through EscapeTsv or EscapeHtml.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CellTool.Controls;

public static class TableSelection
{
    /// <summary>
    /// Returns every index between the two ends, inclusive and ascending. Anchor 5 and target 2
    /// give 2, 3, 4, 5.
    /// </summary>
    public static IReadOnlyList<int> ExtendRange(int anchor, int target)
    {
        int first = Math.Min(anchor, target), last = Math.Max(anchor, target);
        var rows = new List<int>(last - first + 1);
        for (int i = first; i <= last; i++) rows.Add(i);
        return rows;
    }

    /// <summary>
    /// Only one axis is rebuilt from anchor to target; the other keeps the distinct rows or columns
    /// already selected. Example: selected (1,3),(2,3), vertical, anchorRow 1, targetRow 4 gives
    /// rows 1–4 × column 3, four cells in row-major ascending order.
    /// </summary>
    public static IReadOnlyList<(int Row, int Column)> ExtendSelection(IReadOnlyList<(int Row, int Column)> selected, int anchorRow, int anchorColumn, int targetRow, int targetColumn, bool vertical, IReadOnlyList<int>? preservedColumns = null)
    {
        var rows = new SortedSet<int>();
        var columns = new SortedSet<int>();
        foreach (var cell in selected) { rows.Add(cell.Row); columns.Add(cell.Column); }
        if (vertical)
        {
            rows = new SortedSet<int>(ExtendRange(anchorRow, targetRow));
            // With nothing selected, the target column stands in so the result is not empty.
            if (columns.Count == 0) columns.Add(targetColumn);
        }
        else
        {
            columns = new SortedSet<int>(ExtendRange(anchorColumn, targetColumn));
            if (preservedColumns is not null) columns.UnionWith(preservedColumns);
            if (rows.Count == 0) rows.Add(targetRow);
        }
        var result = new List<(int, int)>();
        foreach (var row in rows) foreach (var column in columns) result.Add((row, column));
        return result;
    }

    public static int MoveIndexToBoundary(int index, int count, int delta)
    {
        if (count <= 0) return -1;
        if (delta == 0) return Math.Clamp(index, 0, count - 1);
        // Any nonzero delta jumps to the first or last index, whatever its size: count 10, delta
        // -3 gives 0. Delta 0 only pulls index into range.
        return delta < 0 ? 0 : count - 1;
    }

    public static string Export(IReadOnlyList<int> rowsInDisplayOrder, IReadOnlyList<int> columnsInDisplayOrder, Func<int, int, bool> isSelected, Func<int, int, string> getValue)
    {
        if (rowsInDisplayOrder is null) throw new ArgumentNullException(nameof(rowsInDisplayOrder));
        if (columnsInDisplayOrder is null) throw new ArgumentNullException(nameof(columnsInDisplayOrder));
        if (isSelected is null) throw new ArgumentNullException(nameof(isSelected));
        if (getValue is null) throw new ArgumentNullException(nameof(getValue));

        var lines = new List<string>(rowsInDisplayOrder.Count);
        foreach (var row in rowsInDisplayOrder)
        {
            var values = new List<string>(columnsInDisplayOrder.Count);
            foreach (var column in columnsInDisplayOrder)
                values.Add(EscapeTsv(isSelected(row, column) ? getValue(row, column) ?? string.Empty : string.Empty));
            lines.Add(string.Join("\t", values));
        }
        // Lines are joined with CRLF and the last line has no line ending.
        return string.Join("\r\n", lines);
    }

    public static string ToHtmlTable(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var inner = new StringBuilder("<html><body><!--StartFragment--><table style=\"white-space:pre-wrap\">");
        if (rows != null)
        {
            foreach (var row in rows)
            {
                inner.Append("<tr>");
                if (row != null)
                    foreach (var cell in row)
                        inner.Append("<td>").Append(EscapeHtml(cell)).Append("</td>");
                inner.Append("</tr>");
            }
        }
        inner.Append("</table><!--EndFragment--></body></html>");

        var html = inner.ToString();
        // The header is a fixed width because every offset is padded to ten digits, so the
        // template's size equals the real header's. All offsets count UTF-8 bytes. The header is
        // 105 bytes, so StartHTML is 105 and StartFragment is 105 + 32 = 137.
        int startHtml = System.Text.Encoding.UTF8.GetByteCount(HeaderTemplate());
        int startFragment = startHtml + System.Text.Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        // The fragment ends right before the EndFragment marker, so it covers the whole table
        // element.
        int endFragment = startHtml + System.Text.Encoding.UTF8.GetByteCount(html) - System.Text.Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");
        int endHtml = startHtml + System.Text.Encoding.UTF8.GetByteCount(html);
        return "Version:0.9\r\nStartHTML:" + startHtml.ToString("D10") + "\r\nEndHTML:" + endHtml.ToString("D10") + "\r\nStartFragment:" + startFragment.ToString("D10") + "\r\nEndFragment:" + endFragment.ToString("D10") + "\r\n" + html;
    }

    public static bool NeedsHtml(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        if (rows == null) return false;
        foreach (var row in rows)
            if (row != null)
                foreach (var c in row)
                    if (!string.IsNullOrEmpty(c) && c.IndexOfAny(new[] { '\r', '\n' }) >= 0) return true;
        return false;
    }

    private static string HeaderTemplate() =>
        "Version:0.9\r\nStartHTML:0000000000\r\nEndHTML:0000000000\r\nStartFragment:0000000000\r\nEndFragment:0000000000\r\n";

    public static string EscapeTsv(string value)
    {
        value ??= string.Empty;
        // A value is quoted only if it holds a tab, a line break or a quote, and inner quotes are
        // doubled: a"b becomes "a""b".
        return value.IndexOfAny(new[] { '\t', '\r', '\n', '"' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static string EscapeHtml(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // Ampersands are replaced first so later entities are not escaped twice. CRLF is replaced
        // before lone CR and LF so each pair becomes a single <br>.
        return value.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&#39;")
                    .Replace("\r\n", "<br>")
                    .Replace("\r", "<br>")
                    .Replace("\n", "<br>");
    }
}
