/*
 * Loads one test-export workbook into a list of step records, plus an optional index into its
 * detail sheet. Load guesses the layout from the first sheet's name or top-left cell, then from
 * which named sheets exist, and hands off to one of four fill methods. Each fill method maps its
 * layout's columns onto StepRec fields and marks discharge steps through Classify. When the detail
 * sheet has every needed column, the fill method also calls SetDetail. SampleAt then finds detail
 * rows by the same key the fill method stored in StepRec.StepNo, so the two must be built alike.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CellTool.Engine.Fenrong;

/// <summary>工步层（Statis）一行</summary>
public sealed class StepRec
{
    public int Cycle;
    /// <summary>
    /// Holds either the sheet's step number or, in FillFormatC and FillFormatD, the combined key
    /// from MakeKey. Either way it is the key SampleAt looks up.
    /// </summary>
    public double StepNo;
    public string Type = "";
    public bool IsDischarge;
    public bool IsCurrentConst;
    public bool IsPowerConst;
    /// <summary>
    /// NaN marks a value whose column is missing or unreadable.
    /// </summary>
    public double DurSec = double.NaN;
    public double CapMah = double.NaN;          // 放电容量（mAh）
    public double EnergyMwh = double.NaN;       // 放电能量
    public double TempC = double.NaN;           // 对应温度列
}

public sealed class Sample
{
    public double Volt = double.NaN;
    public double Amp = double.NaN;
    public double Sec = double.NaN;
    /// <summary>
    /// A sample counts as found once Row holds a detail row index, and the default -1 means no
    /// match.
    /// </summary>
    public bool Ok => Row >= 0;
    public int Row = -1;
}

/// <summary>
/// 读各平台导出的工步表和明细表。电流列按表头单位折算为 A。
/// </summary>
public sealed class Model
{
    public string FileName = "";
    public string Format = "";
    public List<StepRec> Steps = new();

    Sheet? _detail;
    /// <summary>
    /// Column indices stay -1 and the scale stays 1 until SetDetail fills them.
    /// </summary>
    int _cVolt = -1, _cCur = -1, _cTime = -1;
    double _ampScale = 1;
    // 键 = 循环号 × 1 000 000 + 步次；明细表没有循环号列时就是步次。
    readonly Dictionary<double, List<int>> _index = new();

    public bool HasDetail => _detail != null;

    /// <summary>
    /// 该步里相对时间首次达到 second 的那一点。
    /// </summary>
    public Sample SampleAt(double stepNo, double second)
    {
        var s = new Sample();
        if (_detail == null) return s;
        if (!_index.TryGetValue(stepNo, out var rows) || rows.Count == 0) return s;

        // Rows are scanned in sheet order, and the first whose time reaches the target wins. For
        // example, times 7.5, 8.0 and 8.5 with second 8 give the 8.0 row. The 1e-6 slack lets
        // 7.9999999 count as 8.
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var t = _detail.Sec(r, _cTime);
            // Rows with an unreadable time are skipped rather than ending the search.
            if (double.IsNaN(t)) continue;
            if (t >= second - 1e-6)
            {
                s.Row = r;
                s.Sec = t;
                s.Volt = _detail.Num(r, _cVolt);
                var a = _detail.Num(r, _cCur);
                // Current is scaled to amperes by the factor chosen from the header, e.g. 1500 in
                // an mA column gives 1.5.
                s.Amp = double.IsNaN(a) ? double.NaN : a * _ampScale;
                return s;
            }
        }
        return s;
    }

    // ---------- 读入：判格式 ----------
    public static Model Load(string path)
    {
        var m = new Model { FileName = Path.GetFileName(path) };
        var sheets = Book.Read(path);
        if (sheets.Count == 0) throw new InvalidOperationException("工作簿为空");
        var first = sheets[0];

        // Checks run in order and the first match wins: the first-sheet name or top-left cell is
        // tested first, then sheet-name prefixes. A workbook that fits two layouts therefore takes
        // the earlier one.
        if (string.Equals(first.Str(0, 0), "信息", StringComparison.Ordinal) || first.Name == "Info")
        {
            FillFormatA(m, sheets);
        }
        else if (first.Name == "模板信息" || string.Equals(first.Str(0, 0), "电池码:", StringComparison.Ordinal)
                 || first.Str(0, 0).StartsWith("电池码", StringComparison.Ordinal))
        {
            FillFormatB(m, sheets);
        }
        else if (Book.Find(sheets, "Statis") != null)
        {
            FillFormatA(m, sheets);
        }
        else if (Book.Find(sheets, "工步层") != null)
        {
            FillFormatB(m, sheets);
        }
        else if (first.Name == "unit" || Book.Find(sheets, "step") != null)
        {
            FillFormatC(m, sheets);
        }
        else if (Book.Find(sheets, "过程数据") != null)
        {
            FillFormatD(m, sheets);
        }
        else
        {
            throw new InvalidOperationException("无法识别的报表格式，首表名为 " + first.Name);
        }
        return m;
    }

    static void FillFormatA(Model m, List<Sheet> sheets)
    {
        m.Format = "Info";
        var statis = Book.Find(sheets, "Statis");
        var detail = Book.Find(sheets, "Detail");
        if (statis == null) throw new InvalidOperationException("缺少 Statis 表");

        // Col tries an exact header first and then the shortest header containing the text, so
        // these names also match headers that carry a unit suffix.
        var cCycle = statis.Col("循环");
        var cStep = statis.Col("步次");
        var cType = statis.Col("状态");
        // A missing discharge-capacity column falls back to any column matching "容量".
        var cCap = statis.Col("放电容量"); if (cCap < 0) cCap = statis.Col("容量");
        var cEnergy = statis.Col("放电能量");
        var cDur = statis.Col("持续时间"); if (cDur < 0) cDur = statis.Col("相对时间");
        var cTemp = TempColumn(statis);

        // Row 0 is the header, so data starts at 1. Rows without a step number are built but then
        // dropped.
        for (var r = 1; r < statis.RowCount; r++)
        {
            var rec = new StepRec();
            rec.Cycle = (int)statis.Num(r, cCycle);
            rec.StepNo = statis.Num(r, cStep);
            rec.Type = statis.Str(r, cType);
            rec.DurSec = statis.Sec(r, cDur);
            rec.CapMah = cCap >= 0 ? statis.Num(r, cCap) : double.NaN;
            rec.EnergyMwh = cEnergy >= 0 ? statis.Num(r, cEnergy) : double.NaN;
            rec.TempC = cTemp >= 0 ? statis.Num(r, cTemp) : double.NaN;
            Classify(rec);
            if (!double.IsNaN(rec.StepNo)) m.Steps.Add(rec);
        }

        if (detail != null)
        {
            var dStep = detail.Col("步次");
            var dVolt = detail.Col("电压");
            var dCur = detail.Col("电流");
            var dTime = detail.Col("相对时间");
            if (dStep >= 0 && dVolt >= 0 && dCur >= 0 && dTime >= 0)
            {
                var head = detail.Head(dCur);
                // "mA" is tested first because any header containing it also contains "A". A
                // header with neither is still taken as mA.
                var scale = head.IndexOf("mA", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.001
                          : head.IndexOf("A", StringComparison.OrdinalIgnoreCase) >= 0 ? 1.0
                          : 1e-3;
                m.SetDetail(detail, dStep, dVolt, dCur, dTime, scale);
            }
        }
    }

    /// <summary>温度列：平台不同，列名从 “温度(℃)” 到 “最高放电温度” 都见过。取最能代表放电终止的那一列。</summary>
    static int TempColumn(Sheet s)
    {
        // Only headers containing "温度" qualify. "最高" adds 4, "放电" adds 2 and "结束" adds 1, and a
        // tie goes to the shorter header. For example, "温度(℃)" scores 0 while "最高放电温度" scores 6
        // and wins. Returns -1 when no header qualifies.
        var best = -1;
        var bestScore = -1;
        var bestLen = int.MaxValue;
        for (var c = 0; c < s.ColCount; c++)
        {
            var h = s.Head(c);
            if (h.IndexOf("温度", StringComparison.Ordinal) < 0) continue;
            var score = 0;
            if (h.IndexOf("最高", StringComparison.Ordinal) >= 0) score += 4;
            if (h.IndexOf("放电", StringComparison.Ordinal) >= 0) score += 2;
            if (h.IndexOf("结束", StringComparison.Ordinal) >= 0) score += 1;
            if (score > bestScore || (score == bestScore && h.Length < bestLen))
            { best = c; bestScore = score; bestLen = h.Length; }
        }
        return best;
    }

    /// <summary>
    /// True when the header names a seconds unit. SetDetail stores this on the sheet so Sec reads
    /// its plain numbers as seconds instead of Excel day fractions.
    /// </summary>
    static bool TimeIsSeconds(Sheet s, int c)
    {
        var h = s.Head(c);
        if (h.IndexOf("(Sec)", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (h.IndexOf("(s)", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (h.IndexOf("秒", StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>
    /// 把明细表按步次（有循环号列时按循环号 + 步次）建索引。
    /// </summary>
    void SetDetail(Sheet detail, int cStep, int cVolt, int cCur, int cTime, double ampScale)
        => SetDetail(detail, cStep, cVolt, cCur, cTime, ampScale, -1);

    /// <summary>
    /// Packs cycle and step into one number, e.g. cycle 3 and step 5 give 3000005. A negative or
    /// NaN step is returned unchanged. Keys stay distinct only while step numbers are below 1 000
    /// 000.
    /// </summary>
    static double MakeKey(int cycle, double no) =>
        no >= 0 ? cycle * 1_000_000d + no : no;

    void SetDetail(Sheet detail, int cStep, int cVolt, int cCur, int cTime, double ampScale, int cCycle)
    {
        _detail = detail;
        _cVolt = cVolt;
        _cCur = cCur;
        _cTime = cTime;
        _ampScale = ampScale;
        // Only this detail sheet gets the seconds flag. The step sheets keep the default, so their
        // numeric durations are read as day fractions.
        detail.TimeInSeconds = TimeIsSeconds(detail, cTime);

        // Clear makes a second SetDetail call replace the index instead of merging into it.
        _index.Clear();
        for (var r = 1; r < detail.RowCount; r++)
        {
            var s = detail.Num(r, cStep);
            if (double.IsNaN(s)) continue;
            // Without a cycle column, the key is the bare step number, which matches StepNo from
            // FillFormatA and FillFormatB. With a cycle column, MakeKey yields the same keys that
            // FillFormatC and FillFormatD store.
            var key = cCycle >= 0 ? MakeKey((int)detail.Num(r, cCycle), s) : s;
            if (!_index.TryGetValue(key, out var list)) _index[key] = list = new List<int>();
            list.Add(r);
        }
    }

    /// <summary>列表头是否带单位；带哪种单位就记下系数（换成 mAh / mWh）。</summary>
    static double UnitFactor(Sheet s, int c, string baseUnit)
    {
        if (c < 0) return 1;
        // Spaces are removed first, so "放电容量 (Ah)" still matches. An "(Ah)" capacity header gives
        // 1000, turning 2.5 into 2500 mAh. A header with no recognised unit keeps factor 1.
        var h = s.Head(c).Replace(" ", "");
        // 已经是目标单位
        if (h.EndsWith("(" + baseUnit + ")", StringComparison.OrdinalIgnoreCase)) return 1;
        if (h.IndexOf("(Ah)", StringComparison.OrdinalIgnoreCase) >= 0 && baseUnit == "mAh") return 1000;
        if (h.IndexOf("(Wh)", StringComparison.OrdinalIgnoreCase) >= 0 && baseUnit == "mWh") return 1000;
        return 1;
    }

    // ================= step 表 + record 表 =================
    // step：工步统计，一行一工步；列 循环号 工步号 工步类型 工步时间 放电容量 放电能量
    // record：过程数据，列 循环号 工步号 电压 电流 时间
    static void FillFormatC(Model m, List<Sheet> sheets)
    {
        m.Format = "unit";
        var step = Book.Find(sheets, "step");
        if (step == null) throw new InvalidOperationException("缺少 step 表");

        // Identity columns use exact names so that a longer header which merely contains one of
        // them is not picked.
        var cc = step.ColExact("循环号");
        var cst = step.ColExact("工步号");
        var ct = step.ColExact("工步类型");
        var cd = step.Col("工步时间");
        var cq = step.Col("放电容量");
        var cenr = step.Col("放电能量");
        var ctemp = TempColumn(step);
        var qf = UnitFactor(step, cq, "mAh");
        var ef = UnitFactor(step, cenr, "mWh");

        for (var r = 1; r < step.RowCount; r++)
        {
            var rec = new StepRec();
            rec.Cycle = (int)step.Num(r, cc);
            var sno = step.Num(r, cst);
            // StepNo holds the MakeKey value so it matches the detail index that is built with the
            // cycle column below.
            rec.StepNo = MakeKey(rec.Cycle, sno);
            rec.Type = step.Str(r, ct);
            rec.DurSec = step.Sec(r, cd);
            rec.CapMah = cq >= 0 ? step.Num(r, cq) * qf : double.NaN;
            rec.EnergyMwh = cenr >= 0 ? step.Num(r, cenr) * ef : double.NaN;
            rec.TempC = ctemp >= 0 ? step.Num(r, ctemp) : double.NaN;
            Classify(rec);
            if (!double.IsNaN(sno)) m.Steps.Add(rec);
        }

        var recordSheet = Book.Find(sheets, "record");
        if (recordSheet != null)
        {
            var s = recordSheet.ColExact("工步号");
            var v = recordSheet.Col("电压");
            var i = recordSheet.Col("电流");
            var t = recordSheet.Col("时间");
            var cyc = recordSheet.ColExact("循环号");
            // The cycle column is required here because the step keys already include the cycle.
            // Without it, no detail lookup could match.
            if (s >= 0 && v >= 0 && i >= 0 && t >= 0 && cyc >= 0)
            {
                var hdr = recordSheet.Head(i);
                // Here a header without "mA" is taken as amperes, unlike FillFormatA.
                var sc = hdr.IndexOf("mA", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.001 : 1.0;
                m.SetDetail(recordSheet, s, v, i, t, sc, cyc);
            }
        }
    }

    // ================= 过程数据 表 + 明细数据 表 =================
    // 过程数据：列 充放循环号 工步号 工作模式 过程时间 容量 能量
    // 明细数据：列 充放循环号 工步号 总电压 电流 过程时间
    static void FillFormatD(Model m, List<Sheet> sheets)
    {
        m.Format = "工艺";
        var proc = Book.Find(sheets, "过程数据");
        if (proc == null) throw new InvalidOperationException("缺少过程数据表");

        // Uses the same mapping as FillFormatC with this layout's column names, and keys again
        // combine cycle and step.
        var cc = proc.ColExact("充放循环号");
        var cst = proc.ColExact("工步号");
        var ct = proc.ColExact("工作模式");
        var cd = proc.Col("过程时间");
        var cq = proc.Col("容量");
        var cenr = proc.Col("能量");
        var ctemp = TempColumn(proc);
        var qf = UnitFactor(proc, cq, "mAh");
        var ef = UnitFactor(proc, cenr, "mWh");

        for (var r = 1; r < proc.RowCount; r++)
        {
            var rec = new StepRec();
            rec.Cycle = (int)proc.Num(r, cc);
            var sno = proc.Num(r, cst);
            rec.StepNo = MakeKey(rec.Cycle, sno);
            rec.Type = proc.Str(r, ct);
            rec.DurSec = proc.Sec(r, cd);
            rec.CapMah = cq >= 0 ? proc.Num(r, cq) * qf : double.NaN;
            rec.EnergyMwh = cenr >= 0 ? proc.Num(r, cenr) * ef : double.NaN;
            rec.TempC = ctemp >= 0 ? proc.Num(r, ctemp) : double.NaN;
            Classify(rec);
            if (!double.IsNaN(sno)) m.Steps.Add(rec);
        }

        var det = Book.Find(sheets, "明细数据");
        if (det != null)
        {
            var s = det.ColExact("工步号");
            var v = det.Col("总电压");
            var i = det.Col("电流");
            var t = det.Col("过程时间");
            var cyc = det.ColExact("充放循环号");
            if (s >= 0 && v >= 0 && i >= 0 && t >= 0 && cyc >= 0)
            {
                var hdr = det.Head(i);
                var sc = hdr.IndexOf("mA", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.001 : 1.0;
                m.SetDetail(det, s, v, i, t, sc, cyc);
            }
        }
    }

    static void FillFormatB(Model m, List<Sheet> sheets)
    {
        m.Format = "模板信息";
        var step = Book.Find(sheets, "工步层");
        var rec = Book.Find(sheets, "记录层");
        if (step == null) throw new InvalidOperationException("缺少工步层");

        var cCycle = step.Col("循环序号");
        // The cumulative step number is the key, with no cycle, and the detail sheet below is
        // indexed on the same column.
        var cStep = step.Col("累计工步序号");
        var cType = step.Col("工步状态");
        var cCap = step.Col("放电容量");
        var cEnergy = step.Col("放电能量");
        var cDur = step.Col("步骤时间");
        var cTemp = TempColumn(step);

        for (var r = 1; r < step.RowCount; r++)
        {
            var s = new StepRec();
            s.Cycle = (int)step.Num(r, cCycle);
            s.StepNo = step.Num(r, cStep);
            s.Type = step.Str(r, cType);
            s.DurSec = step.Sec(r, cDur);
            s.CapMah = cCap >= 0 ? step.Num(r, cCap) : double.NaN;
            s.EnergyMwh = cEnergy >= 0 ? step.Num(r, cEnergy) : double.NaN;
            s.TempC = cTemp >= 0 ? step.Num(r, cTemp) : double.NaN;
            Classify(s);
            if (!double.IsNaN(s.StepNo)) m.Steps.Add(s);
        }

        if (rec != null)
        {
            var dStep = rec.Col("累计工步序号");
            var dVolt = rec.Col("电压");
            var dCur = rec.Col("电流");
            var dTime = rec.Col("相对时间");
            if (dStep >= 0 && dVolt >= 0 && dCur >= 0 && dTime >= 0)
            {
                var head = rec.Head(dCur);
                var scale = head.IndexOf("mA", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.001 : 1.0;
                m.SetDetail(rec, dStep, dVolt, dCur, dTime, scale);
            }
        }
    }

    static void Classify(StepRec s)
    {
        var t = s.Type ?? "";
        // A step is a discharge when its type contains "放电" or equals "Discharge" in any case.
        // Among those, "恒功" marks constant power and everything else constant current.
        // Non-discharge steps keep all three flags false.
        if (!(t.IndexOf("放电", StringComparison.Ordinal) >= 0 || t.Equals("Discharge", StringComparison.OrdinalIgnoreCase))) return;
        s.IsDischarge = true;
        var power = t.IndexOf("恒功", StringComparison.Ordinal) >= 0;
        s.IsPowerConst = power;
        s.IsCurrentConst = !power;
    }
}
