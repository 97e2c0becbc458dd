/*
 * Turns one BBU cycle workbook into a BbuRow. Load requires the process-data sheet and uses the
 * detail sheet if present. It marks each process row as discharge or not, then groups consecutive
 * discharge rows into segments. One- and two-row segments become up to three cycles of time,
 * capacity, energy and temperature. Pulse groups are sampled from the detail sheet by step number
 * and time offset. The valley voltage from Bog is stored in the row and, under the auto preset,
 * chooses which option set drives pulse sampling.
 */
using CellTool.Engine.Fenrong;

namespace CellTool.Engine.Bbu;

/// <summary>一个 BBU 表的最小版本。只读出提取需要的列。</summary>
public sealed class BbuRow
{
    public string File = "";
    public string Channel = "";
    public string Kind = "";          // 恒流放电 / 恒功率放电
    public double Bog = double.NaN;   // 波谷电压；恒流型为 NaN
    public string Preset = "";
    /// <summary>
    /// Stored per row so the table header can show the pulse seconds actually used.
    /// </summary>
    public double P1 = 1, P2 = 30;   // 这次用的脉冲位置
    public readonly List<double[]> Cycles = new();   // [时间min, 容量mAh, 能量mWh, 温度℃]
    public readonly List<double[]> Pulses = new();   // [V1, I1, V2, I2, mΩ]
    public int CycleCount => Cycles.Count;
    public int PulseCount => Pulses.Count;
}

/// <summary>
/// BBU 循环文件从读入到提取出来的中间层。
///
/// 循环值来自「过程数据」，脉冲采样点和波谷电压来自「明细数据」。
/// 呈现和输出不在这里。
/// </summary>
public static class BbuModel
{
    /// <summary>
    /// Matching is by substring, with "Discharge" matched in any case; an empty mode is never a
    /// discharge.
    /// </summary>
    private static bool IsDischarge(string mode)
    {
        if (mode.Length == 0) return false;
        return mode.IndexOf("恒流放电", StringComparison.Ordinal) >= 0
            || mode.IndexOf("恒功率放电", StringComparison.Ordinal) >= 0
            || mode.IndexOf("Discharge", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static Sheet? FindSheet(List<Sheet> sheets, string key)
    {
        // The first sheet whose name contains the key wins.
        foreach (var s in sheets) if (s.Name.IndexOf(key, StringComparison.Ordinal) >= 0) return s;
        return null;
    }

    /// <summary>波谷电压：第 segment 段（默认第二段）恒功率放电里过程时间 ≤ window 秒的最低总电压。读不到就当恒流型。</summary>
    private static double Bog(Sheet? dt, double window, int segment)
    {
        if (dt == null) return double.NaN;
        int mc = dt.ColExact("工作模式"), tc = dt.Col("过程时间"), vc = dt.Col("总电压");
        if (mc < 0 || tc < 0 || vc < 0) return double.NaN;
        // run counts constant-power stretches and goes up on the first constant-power row after
        // any other row; with segment 2, only rows of the second stretch are examined.
        int run = 0; bool inConstPower = false; double v = double.PositiveInfinity;
        for (int r = 1; r < dt.RowCount; r++)
        {
            if (dt.Str(r, mc).IndexOf("恒功率", StringComparison.Ordinal) >= 0)
            {
                if (!inConstPower) { inConstPower = true; run++; }
                if (run != segment) continue;
                double t = dt.Sec(r, tc);
                if (t >= 0 && t <= window)
                {
                    double u = dt.Num(r, vc);
                    if (!double.IsNaN(u) && u < v) v = u;
                }
            }
            else inConstPower = false;
        }
        // When no voltage qualified, +infinity maps to NaN, which Load treats as the
        // constant-current case.
        return v < double.PositiveInfinity ? v : double.NaN;
    }

    /// <summary>读一个 BBU 文件。呈现和输出都不在这里。</summary>
    public static BbuRow Load(string path, BbuOptions opt, Action<string>? log)
    {
        var row = new BbuRow { File = Path.GetFileName(path) };
        var sheets = Book.Read(path);
        var pd = FindSheet(sheets, "过程数据");
        var dt = FindSheet(sheets, "明细数据");
        // Without the detail sheet, Bog returns NaN and no pulses are read.
        if (pd == null) throw new Exception("缺少「过程数据」工作表，不是 BBU 循环文件");

        int mode = pd.ColExact("工作模式"), step = pd.ColExact("工步号"), time = pd.Col("过程时间");
        int cap = pd.Col("容量"), eng = pd.Col("能量"), temp = pd.Col("最高温度");
        int chCol = pd.ColExact("通道号");
        if (mode < 0 || step < 0 || time < 0) throw new Exception("「过程数据」缺列：工作模式 / 工步号 / 过程时间");

        int n = pd.RowCount;
        var modes = new string[n]; var disch = new bool[n];
        // Row 0 is the header, so index 0 of modes and disch stays unset.
        for (int r = 1; r < n; r++) { modes[r] = pd.Str(r, mode); disch[r] = IsDischarge(modes[r]); }
        if (chCol >= 0 && pd.RowCount > 1) row.Channel = pd.Str(1, chCol);

        double bog = Bog(dt, opt.BogWindow, opt.BogSegment);
        // Auto picks Cycle options when the valley is NaN and Bog options otherwise; any other
        // preset uses opt as given.
        var use = opt.Preset == "自动" ? (double.IsNaN(bog) ? BbuOptions.Cycle() : BbuOptions.Bog()) : opt;
        log?.Invoke("  口径：" + use.Preset);
        row.Bog = bog; row.Preset = use.Preset; row.P1 = use.Pulse1Sec; row.P2 = use.Pulse2Sec;

        // 放电段：连续的放电行
        var starts = new List<int>(); var lens = new List<int>();
        for (int r = 1; r < n; r++)
        {
            if (!disch[r]) continue;
            // Each segment is recorded once, at its first row; discharge rows 3, 4 and 5 give
            // start 3 and length 3.
            if (r > 1 && disch[r - 1]) continue;
            int len = 1;
            while (r + len < n && disch[r + len]) len++;
            starts.Add(r); lens.Add(len);
        }

        // 循环放电
        for (int i = 0; i < starts.Count; i++)
        {
            // Only one- or two-row segments count as cycles, at most three of them; Kind comes
            // from the first such segment.
            if (lens[i] > 2) continue;
            if (row.CycleCount >= 3) break;
            int s = starts[i];
            bool constPower = modes[s].IndexOf("恒功率", StringComparison.Ordinal) >= 0;
            if (row.Kind.Length == 0) row.Kind = constPower ? "恒功率放电" : "恒流放电";

            double c = 0, e = 0; bool hasC = cap >= 0, hasE = eng >= 0;
            for (int k = 0; k < lens[i]; k++)
            {
                if (hasC) { double v = pd.Num(s + k, cap); if (!double.IsNaN(v)) c += v; }
                if (hasE) { double v = pd.Num(s + k, eng); if (!double.IsNaN(v)) e += v; }
            }
            // Positive sums under these limits are multiplied by 1000, so capacity 2.5 becomes
            // 2500; larger sums stay as read.
            if (hasC && c > 0 && c < 100) c *= 1000;
            if (hasE && e > 0 && e < 300) e *= 1000;   // 本工具用 mWh，和 V19 对齐。

            // Time and temperature come from the segment's first row and are kept only for
            // constant-power segments.
            double dur = pd.Sec(s, time);
            row.Cycles.Add(new[]
            {
                constPower && !double.IsNaN(dur) ? dur / 60.0 : double.NaN,
                hasC ? c : double.NaN, hasE ? e : double.NaN,
                constPower && temp >= 0 ? pd.Num(s, temp) : double.NaN
            });
        }

        // 脉冲组：连续三步以上的放电段
        var heads = new List<int>();
        // With PulseThreeSteps off, every segment, including the short cycle segments, becomes a
        // pulse head.
        for (int k = 0; k < starts.Count; k++)
            if (!use.PulseThreeSteps || lens[k] >= 3) heads.Add(starts[k]);

        if (dt != null && heads.Count > 0)
        {
            int dtStep = dt.ColExact("工步号"), dtTime = dt.Col("过程时间");
            int dtVolt = dt.Col("总电压");
            int dtCur = dt.ColExact("电流(A)", "电流");
            if (dtStep < 0) dtStep = dt.Col("工步号");
            int rows = dt.RowCount;
            var dtStepArr = new double[rows]; var dtSec = new double[rows];
            for (int r = 1; r < rows; r++) { dtStepArr[r] = dt.Num(r, dtStep); dtSec[r] = dt.Sec(r, dtTime); }
            bool clockMin = false;
            // Only the first non-null time cell is checked: a string containing ':' sets clockMin.
            for (int r = 1; r < rows; r++) { var raw = dt.Raw(r, dtTime); if (raw == null) continue; if (raw is not string ts || ts.IndexOf(':') < 0) break; clockMin = true; break; }

            double scale = double.NaN;
            foreach (int h in heads)
            {
                // Pulse 1 is sampled in the head's step and pulse 2 in the step of the next
                // process row; a head on the last row gets NaN and is skipped.
                double stepNo = pd.Num(h, step), next = h + 1 < n ? pd.Num(h + 1, step) : double.NaN;
                int rs = FirstRow(dtStepArr, stepNo), re = FirstRow(dtStepArr, next);
                if (rs < 0 || re < 0) { log?.Invoke("    " + row.File + " 脉冲组取样行缺失，跳过"); continue; }
                if (double.IsNaN(scale))
                {
                    // Rows per second is measured once, from the two rows after rs in the first
                    // usable group, and reused; a 0.1 s gap gives scale 10.
                    double rowGap = rs + 2 < rows ? dtSec[rs + 2] - dtSec[rs + 1] : double.NaN;
                    scale = !clockMin && !double.IsNaN(rowGap) && rowGap > 1e-6 ? 1.0 / rowGap : 10.0;   // 默认每秒十行
                }
                // With scale 10 and Pulse1Sec 8, sampleA = rs + 80 + 1 = rs + 81.
                int sampleA = rs + (int)Math.Round(use.Pulse1Sec * scale) + 1;
                int sampleB = re + (int)Math.Round(use.Pulse2Sec * scale) + 1;

                // Cell reads 0 past the sheet end or on blanks, so a short sheet gives zeros
                // instead of an exception.
                double v1 = Cell(dt, sampleA, dtVolt, rows), i1 = Math.Abs(Cell(dt, sampleA, dtCur, rows));
                double v2 = Cell(dt, sampleB, dtVolt, rows), i2 = Math.Abs(Cell(dt, sampleB, dtCur, rows));
                double r;
                // For example, 3.30 V and 3.24 V at 60 A give 0.06 / 60 × 1000 = 1.0 mΩ; equal
                // measured currents give NaN instead.
                if (use.DcirRefAmp > 0) r = Math.Abs((v1 - v2) / use.DcirRefAmp * 1000);     // 用工单电流
                else r = Math.Abs(i1 - i2) > 1e-9 ? Math.Abs((v1 - v2) / (i1 - i2) * 1000) : double.NaN;  // 用实测差
                row.Pulses.Add(new[] { v1, i1, v2, i2, r });
            }
        }

        // Run records this as a failure and skips the file.
        if (row.CycleCount == 0 && row.PulseCount == 0) throw new Exception("没有识别到放电数据");
        return row;
    }

    private static double Cell(Sheet sh, int row, int col, int rowCount)
    {
        if (row < 1 || row >= rowCount) return 0;
        double d = sh.Num(row, col);
        return double.IsNaN(d) ? 0 : d;
    }

    private static int FirstRow(double[] arr, double value)
    {
        if (double.IsNaN(value)) return -1;
        // Returns the first row whose step is within 1e-6 of value, or -1 when the value is absent
        // or NaN.
        for (int r = 1; r < arr.Length; r++)
            if (!double.IsNaN(arr[r]) && Math.Abs(arr[r] - value) < 1e-6) return r;
        return -1;
    }
}
