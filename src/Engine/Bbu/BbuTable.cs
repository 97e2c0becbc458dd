/*
 * Flattens BbuRows into a string table for display or export. Build sizes the cycle and pulse
 * blocks to the largest count among the rows, with at least three of each. Columns are grouped by
 * measure: every cycle's time, then every cycle's capacity, and so on. Numbers are formatted with
 * the invariant culture. Missing cycles or pulses, and NaN or infinite values, become empty
 * strings, so each row matches the header width.
 */
using System.Globalization;

namespace CellTool.Engine.Bbu;

/// <summary>
/// BBU 呈现的数据。所有格式化在这里一次做完。
/// </summary>
public sealed class BbuTableData
{
    public string[] Head;
    public string[] Formats;
    public readonly List<string[]> Rows = new();
}

public static class BbuTable
{
    private static readonly string[] Cn = { "一", "二", "三", "四", "五", "六", "七", "八", "九", "十",
                                            "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十" };
    /// <summary>
    /// Ordinals 1–20 use the table; beyond that the plain number is used, so 21 gives "21".
    /// </summary>
    private static string Ord(int i) => i >= 1 && i <= Cn.Length ? Cn[i - 1] : i.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Whole seconds print without decimals: 8 gives "8" and 1.5 gives "1.5".
    /// </summary>
    private static string Sec(double v) => v == Math.Floor(v) ? ((int)v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture);

    public static BbuTableData Build(IList<BbuRow> rows, BbuOptions opt)
    {
        // Starting at three guarantees at least three cycle and three pulse columns per measure.
        int mc = 3, mp = 3;
        foreach (var r in rows)
        {
            if (r.CycleCount > mc) mc = r.CycleCount;
            if (r.PulseCount > mp) mp = r.PulseCount;
        }
        var head = new List<string>(); var fmt = new List<string>();
        head.Add("文件名"); fmt.Add("");
        head.Add("通道号"); fmt.Add("");
        head.Add("放电类型"); fmt.Add("");
        head.Add("波谷电压(V)"); fmt.Add("0.000");
        string[] cm = { "放电时间(min)", "放电容量(mAh)", "放电能量(mWh)", "最高温度(℃)" };
        for (int k = 0; k < cm.Length; k++)
            for (int c = 0; c < mc; c++) { head.Add("第" + Ord(c + 1) + "次" + cm[k]); fmt.Add("0.00"); }
        // 脉冲的秒数跟着这次的口径走，不写死「8s/3s」。
        double p1 = rows.Count > 0 ? rows[0].P1 : opt.Pulse1Sec, p2 = rows.Count > 0 ? rows[0].P2 : opt.Pulse2Sec;
        // Pulse seconds come from the first row, or from opt when there are no rows; every row
        // shares these headers whatever preset it was loaded under.
        string[] pm = { Sec(p1) + "s末电压(V)", Sec(p1) + "s电流(A)", Sec(p2) + "s末电压(V)", Sec(p2) + "s电流(A)", "DCIR(mΩ)" };
        for (int k = 0; k < pm.Length; k++)
            for (int p = 0; p < mp; p++) { head.Add("脉冲" + (p + 1) + " " + pm[k]); fmt.Add("0.00"); }

        var data = new BbuTableData { Head = head.ToArray(), Formats = fmt.ToArray() };
        foreach (var r in rows)
        {
            // The cell order must follow the header loops exactly, measure by measure, or values
            // would land under the wrong columns.
            var cells = new List<string> { r.File, r.Channel, r.Kind, F(r.Bog, "0.000") };
            for (int k = 0; k < cm.Length; k++)
                for (int c = 0; c < mc; c++)
                    cells.Add(c < r.CycleCount ? F(r.Cycles[c][k], "0.00") : "");
            for (int k = 0; k < pm.Length; k++)
                for (int p = 0; p < mp; p++)
                    cells.Add(p < r.PulseCount ? F(r.Pulses[p][k], "0.00") : "");
            data.Rows.Add(cells.ToArray());
        }
        return data;
    }

    private static string F(double v, string f)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "";
        return v.ToString(f, CultureInfo.InvariantCulture);
    }
}
