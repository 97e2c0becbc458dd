/*
 * Holds one worksheet as a list of raw cell-value rows, with row 0 as the header, and turns those
 * values into text, numbers and seconds on demand. Column lookups go by header text. Every
 * accessor returns "" or NaN for a negative or out-of-range index, so callers can pass a -1 from a
 * failed lookup straight through. Sec depends on TimeInSeconds, which the caller sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CellTool.Engine.Fenrong;

/// <summary>把 Excel 读成 “行 × 列” 的 0 基索引表，第 0 行是表头。日期、数字、字符串三种保真。</summary>
public sealed class Sheet
{
    public readonly List<object[]> Rows = new();
    public string Name = null!;
    public bool TimeInSeconds;   // 这张表的时间列是秒（列名带 (Sec) / (s) / 秒）

    public int RowCount => Rows.Count;
    /// <summary>
    /// Width is taken from the header row.
    /// </summary>
    public int ColCount => Rows.Count > 0 ? Rows[0].Length : 0;

    public string Head(int c)
    {
        if (c < 0 || Rows.Count == 0) return "";
        var h = Rows[0];
        if (c >= h.Length) return "";
        var v = h[c];
        return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>按列名匹配。精确优先；没有精确命中时退化为子串匹配（短名优先）。</summary>
    public int Col(params string[] keys)
    {
        var exact = ColExact(keys);
        if (exact >= 0) return exact;
        // Keys are tried in order, and the first key with any substring hit returns. Among its
        // hits the shortest header wins, e.g. key "电流" picks "电流(A)" over a longer header that
        // also contains it.
        for (var k = 0; k < keys.Length; k++)
        {
            string? best = null;
            var bestC = -1;
            for (var c = 0; c < ColCount; c++)
            {
                var h = Head(c);
                if (h.Length == 0) continue;
                if (h.IndexOf(keys[k], StringComparison.Ordinal) < 0) continue;
                if (best == null || h.Length < best.Length) { best = h; bestC = c; }
            }
            if (bestC >= 0) return bestC;
        }
        return -1;
    }

    public int ColExact(params string[] keys)
    {
        // Returns the first column matching the earliest key that matches at all.
        for (var k = 0; k < keys.Length; k++)
        {
            for (var c = 0; c < ColCount; c++)
            {
                var h = Head(c);
                if (!string.Equals(h, keys[k], StringComparison.Ordinal)) continue;
                return c;
            }
        }
        return -1;
    }

    public object? Raw(int r, int c)
    {
        if (r < 0 || r >= Rows.Count) return null;
        var rr = Rows[r];
        if (c < 0 || c >= rr.Length) return null;
        return rr[c];
    }

    public string Str(int r, int c)
    {
        var v = Raw(r, c);
        // Numbers print with up to six decimals and no trailing zeros, e.g. 3.0 gives "3" and
        // 1.23456789 gives "1.234568".
        return v switch
        {
            null => "",
            double d => d.ToString("0.######", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim()
        };
    }

    /// <summary>数值：非数/空 → NaN。</summary>
    public double Num(int r, int c)
    {
        var v = Raw(r, c);
        if (v == null) return double.NaN;
        if (v is double d) return d;
        if (v is float f) return f;
        if (v is int i) return i;
        if (v is long l) return l;
        if (v is decimal dec) return (double)dec;
        // Anything else, including text, is parsed with the invariant culture, so "2.5" works but
        // "2,5" gives NaN.
        return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN;
    }

    /// <summary>
    /// 时间列（各平台常把 Excel 时间格式原样带出）→ 秒。
    /// Excel 的时间单元格是以天为单位的序数，乘 86400 得秒。
    /// </summary>
    public static double TimeToSeconds(object? v)
    {
        if (v == null) return double.NaN;
        // 数字：按天数序数换算
        if (v is double d) return d * 86400.0;
        if (v is TimeSpan ts) return ts.TotalSeconds;
        // Both readers turn serial 1 into 1900-01-01, so the serial counts days from 1899-12-31 and
        // a time past 24 hours keeps its whole days.
        if (v is DateTime dt) return (dt - new DateTime(1899, 12, 31)).TotalSeconds;
        var s = Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim();
        if (s.Length == 0) return double.NaN;
        // Text with exactly three colon-separated parts is hours:minutes:seconds, e.g. "01:30:15"
        // gives 5415. "1:02" has two parts, also fails as a plain number, and gives NaN.
        var parts = s.Split(':');
        if (parts.Length == 3
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var mi)
            && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var se))
            return h * 3600.0 + mi * 60.0 + se;
        // 其余文本按秒数解析
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN;
    }

    /// <summary>读时间列：带 TimeInSeconds 标记的直接取数，其余走 TimeToSeconds。</summary>
    public double Sec(int r, int c)
    {
        // With the flag set, a plain number such as 30 is read as 30 s. Without it, the same 30
        // would be read as 30 days, which is 2 592 000 s.
        var v = Raw(r, c);
        // 列标识为“秒”时，数值一律当秒
        if (TimeInSeconds && v is double d) return d;
        return TimeToSeconds(v);
    }
}
