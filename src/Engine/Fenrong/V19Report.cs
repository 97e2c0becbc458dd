/*
 * Turns a loaded Model into one summary row, and writes sets of such rows out as a grid, an .xlsx
 * sheet or tab-separated text. Build takes standalone discharge steps as cycles and runs of three
 * short consecutive discharge steps as pulse groups, asking Extract.Dcir for each group's values.
 * Output width comes from the largest cycle and pulse counts among the rows. BuildHead, Ordered
 * and ColFormats all lay columns out measure by measure and then by cycle or pulse, so they must
 * change together.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace CellTool.Engine.Fenrong;

/// <summary>
/// 「提取」出结果文件。一行是一颗电池；多少次循环、多少组脉冲，列就多出多少。
/// 只表现 Analyzer 里已有的数，什么都不重算。
/// </summary>
public static class V19Report
{
    /// 办公软件用中文记次数：第一次、第二次…第十次、第十一次…第二十次，不用阿拉伯数字。
    private static readonly string[] Cn = { "一", "二", "三", "四", "五", "六", "七", "八", "九", "十",
                                            "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十" };

    /// <summary>
    /// Cn has 20 entries, so Ord(0) gives "一". From index 20 on it falls back to digits, e.g.
    /// Ord(20) gives "21".
    /// </summary>
    private static string Ord(int i) => i >= 0 && i < Cn.Length ? Cn[i] : (i + 1).ToString();

    /// <summary>表头像一张 Excel 表：文件名、通道号、类型，然后按列把每次循环、每组脉冲说清楚。</summary>
    public static string[] BuildHead(int cycles, int pulses)
    {
        var h = new List<string> { "文件名", "通道号", "类型" };
        string[] cm = { "放电时间(min)", "放电容量(mAh)", "放电能量(mWh)", "放电最高温度(℃)" };
        // Each measure spans all cycles before the next measure starts, e.g. with 2 cycles the
        // order is time 1, time 2, capacity 1, capacity 2, and so on.
        for (int k = 0; k < cm.Length; k++)
            for (int c = 0; c < cycles; c++)
                h.Add("第" + Ord(c) + "次" + cm[k]);
        string[] pm = { "8s末电压(V)", "8s电流(A)", "3s末电压(V)", "3s电流(A)", "DCIR(mΩ)" };
        for (int k = 0; k < pm.Length; k++)
            for (int p = 0; p < pulses; p++)
                h.Add("脉冲" + (p + 1) + " " + pm[k]);
        return h.ToArray();
    }

    /// <summary>从文件名取通道号。「跟随工循环#3_1_0.xls」→「03_01」。</summary>
    public static string Channel(string fileName)
    {
        // Three name shapes are handled. After the last '#', the first two '_' parts are used.
        // Otherwise, after a space, the two '-' parts of the second word are used, e.g. "X 2-5"
        // gives "02_05". Otherwise, a name of exactly four '-' parts uses the middle two, e.g.
        // "a-4-7-b" gives "04_07". Any other shape, or non-integer parts, gives "".
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string a = null, b = null;
        int h = stem.LastIndexOf('#');
        if (h >= 0)
        {
            var parts = stem[(h + 1)..].Split('_');
            if (parts.Length >= 2) { a = parts[0]; b = parts[1]; }
        }
        else if (stem.IndexOf(' ') >= 0)
        {
            var parts = stem.Split(' ');
            if (parts.Length >= 2)
            {
                var seg = parts[1].Split('-');
                if (seg.Length >= 2) { a = seg[0]; b = seg[1]; }
            }
        }
        else
        {
            var parts = stem.Split('-');
            if (parts.Length == 4) { a = parts[1]; b = parts[2]; }
        }
        if (a == null || b == null) return "";
        if (!int.TryParse(a, out int x) || !int.TryParse(b, out int y)) return "";
        return x.ToString("00") + "_" + y.ToString("00");
    }

    /// <summary>按工步的充放电类型来判断：前后都不是放电的放电工步。</summary>
    private static List<StepRec> Isolated(Model m)
    {
        var list = new List<StepRec>();
        var s = m.Steps;
        // Only neighbours in list order count, e.g. types rest, D, rest, D, D give just the first
        // D. A step inside a pulse run never qualifies.
        for (int k = 0; k < s.Count; k++)
        {
            if (!s[k].IsDischarge) continue;
            bool leftD = k > 0 && s[k - 1].IsDischarge;
            bool rightD = k + 1 < s.Count && s[k + 1].IsDischarge;
            if (!leftD && !rightD) list.Add(s[k]);
        }
        return list;
    }

    private static List<Extract.PulseGroup> Groups(Model m)
    {
        var list = new List<Extract.PulseGroup>();
        var s = m.Steps;
        // A match needs three discharge steps whose step numbers rise by exactly 1, each under 120
        // s. After a match, k += 2 plus the loop's k++ jumps past the group, so groups never
        // overlap. For example, short steps 4 to 8 give one group 4 to 6, and the leftover 7 and 8
        // are ignored.
        for (int k = 0; k + 2 < s.Count; k++)
        {
            if (s[k].IsDischarge && s[k + 1].IsDischarge && s[k + 2].IsDischarge &&
                Math.Abs(s[k + 1].StepNo - s[k].StepNo - 1) < 1e-6 &&
                Math.Abs(s[k + 2].StepNo - s[k + 1].StepNo - 1) < 1e-6 &&
                Short(s[k]) && Short(s[k + 1]) && Short(s[k + 2]))
            {
                list.Add(new Extract.PulseGroup { A = s[k], B = s[k + 1], C = s[k + 2] });
                k += 2;
            }
        }
        return list;
    }

    /// <summary>脉冲放电只有几秒，循环放电是几千秒。别的短放电不能被误当成脉冲。</summary>
    private static bool Short(StepRec s) => !double.IsNaN(s.DurSec) && s.DurSec < 120;

    /// <summary>一个文件一行。</summary>
    public static V19Row Build(Model m, Action<string> log)
    {
        var row = new V19Row { File = m.FileName, Channel = Channel(m.FileName) };
        var iso = Isolated(m);
        var groups = Groups(m);
        bool constPower = false;
        // Kind comes from the first isolated step only, and it stays "" when the file has none.
        if (iso.Count > 0)
        {
            constPower = (iso[0].Type ?? "").IndexOf("恒功", StringComparison.Ordinal) >= 0;
            row.Kind = constPower ? "恒功率放电" : "恒流放电";
        }
        foreach (var s in iso)
        {
            // Duration goes to minutes, e.g. 3600 s gives 60. The four entries follow the cycle
            // measure order of BuildHead.
            row.CycleRows.Add(new[]
            {
                s != null && !double.IsNaN(s.DurSec) ? s.DurSec / 60.0 : double.NaN,
                s == null ? double.NaN : s.CapMah,
                s == null ? double.NaN : s.EnergyMwh,
                s == null ? double.NaN : s.TempC
            });
        }
        foreach (var g in groups)
        {
            var r = Extract.Dcir(m, g, out var a, out var b, out var reason);
            // A NaN result drops the whole group and logs the reason, so PulseRows can be shorter
            // than the group count.
            if (double.IsNaN(r))
            {
                log?.Invoke("    " + m.FileName + " 跳过一组脉冲：" + reason);
                continue;
            }
            // This order must match the five pulse columns of BuildHead.
            row.PulseRows.Add(new[] { a.Volt, a.Amp, b.Volt, b.Amp, r });
        }
        return row;
    }

    private static double[] Ordered(V19Row row, int mc, int mp)
    {
        var l = new List<double>();
        string[] cm = { "放电时间(min)", "放电容量(mAh)", "放电能量(mWh)", "放电最高温度(℃)" };
        for (int k = 0; k < cm.Length; k++)
            for (int c = 0; c < mc; c++)
                l.Add(c < row.CycleRows.Count ? row.CycleRows[c][k] : double.NaN);
        string[] pm = { "8s末电压(V)", "8s电流(A)", "3s末电压(V)", "3s电流(A)", "DCIR(mΩ)" };
        for (int k = 0; k < pm.Length; k++)
            for (int p = 0; p < mp; p++)
                l.Add(p < row.PulseRows.Count ? row.PulseRows[p][k] : double.NaN);
        return l.ToArray();
    }

    private static string[] ColFormats(int cycles, int pulses)
    {
        var f = new List<string>();
        // The counts 4 and 5 match the cycle and pulse measures in BuildHead, and every numeric
        // column prints with two decimals.
        for (int k = 0; k < 4; k++) for (int c = 0; c < cycles; c++) f.Add("0.00");
        for (int k = 0; k < 5; k++) for (int p = 0; p < pulses; p++) f.Add("0.00");
        return f.ToArray();
    }

    private static int MaxOf(IList<V19Row> rows, bool cycles)
    {
        int x = 0;
        // An empty row list gives 0 cycles and 0 pulses, so only the three text columns appear.
        foreach (var r in rows) { int v = cycles ? r.Cycles : r.Pulses; if (v > x) x = v; }
        return x;
    }

    /// <summary>表格呈现。DataGrid 的行只能是字符串，数值在这里先定好格式。</summary>
    public static Table BuildTable(IList<V19Row> rows)
    {
        int mc = MaxOf(rows, true), mp = MaxOf(rows, false);
        var t = new Table { Head = BuildHead(mc, mp), Formats = ColFormats(mc, mp) };
        foreach (var r in rows)
        {
            var v = Ordered(r, mc, mp);
            var cells = new string[v.Length + 3];
            cells[0] = r.File; cells[1] = r.Channel; cells[2] = r.Kind;
            for (int k = 0; k < v.Length; k++)
            {
                double x = v[k];
                // Value k uses format k but lands in cell 3 + k, because the three text columns
                // sit outside v.
                cells[3 + k] = double.IsNaN(x) || double.IsInfinity(x) ? "" : x.ToString(t.Formats[k], CultureInfo.InvariantCulture);
            }
            t.Rows.Add(cells);
        }
        return t;
    }

    public static string Save(IList<V19Row> rows, string path)
    {
        int mc = MaxOf(rows, true), mp = MaxOf(rows, false);
        var head = BuildHead(mc, mp);
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("提取数据");
            for (int c = 0; c < head.Length; c++) ws.Cell(1, c + 1).Value = head[c];
            int y = 2;
            foreach (var r in rows)
            {
                ws.Cell(y, 1).Value = r.File;
                ws.Cell(y, 2).Value = r.Channel;
                ws.Cell(y, 3).Value = r.Kind;
                var v = Ordered(r, mc, mp);
                for (int k = 0; k < v.Length; k++)
                    if (!double.IsNaN(v[k]) && !double.IsInfinity(v[k])) ws.Cell(y, 4 + k).Value = v[k];
                y++;
            }
            ws.Row(1).Style.Font.Bold = true;
            // The header row and the three text columns stay frozen while scrolling.
            ws.SheetView.FreezeRows(1);
            ws.SheetView.FreezeColumns(3);
            ws.Columns().AdjustToContents();
            wb.SaveAs(path);
        }
        return path;
    }

    /// <summary>抬头。贴进 Excel 直接成表；贴进 Origin 是不带标签粘贴。</summary>
    public static string ToText(IList<V19Row> rows, bool withHead)
    {
        int mc = MaxOf(rows, true), mp = MaxOf(rows, false);
        var head = BuildHead(mc, mp);
        var fmt = ColFormats(mc, mp);
        var sb = new StringBuilder();
        if (withHead)
        {
            sb.AppendLine(string.Join("\t", head));
            // Joining an all-null array yields head.Length - 1 tabs, an empty line of the same
            // width.
            sb.AppendLine(string.Join("\t", new string[head.Length]));   // Origin 的空单位行
        }
        foreach (var r in rows)
        {
            var vals = new List<string> { r.File, r.Channel, r.Kind };
            var v = Ordered(r, mc, mp);
            for (int k = 0; k < v.Length; k++)
            {
                double x = v[k];
                vals.Add(double.IsNaN(x) || double.IsInfinity(x) ? "" : x.ToString(fmt[k], CultureInfo.InvariantCulture));
            }
            sb.AppendLine(string.Join("\t", vals));
        }
        return sb.ToString();
    }
}
