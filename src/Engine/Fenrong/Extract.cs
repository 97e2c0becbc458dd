namespace CellTool.Engine.Fenrong;

/// <summary>
/// 脉冲组的取样和 DCIR。口径同 BBU 的「循环」预设：第一步 8 s、第二步 3 s，除以实测电流差。
/// </summary>
public static class Extract
{
    /// <summary>连续三步的脉冲放电。</summary>
    public sealed class PulseGroup
    {
        public StepRec A = null!;
        public StepRec B = null!;
        public StepRec C = null!;
    }

    /// <summary>
    /// DCIR in mΩ from the sample 8 s into step A and 3 s into step B. NaN when it cannot be
    /// worked out, with the reason set.
    /// </summary>
    public static double Dcir(Model m, PulseGroup g, out Sample a, out Sample b, out string reason)
    {
        a = new Sample(); b = new Sample();
        if (!m.HasDetail) { reason = "没有明细表"; return double.NaN; }
        a = m.SampleAt(g.A.StepNo, 8);
        b = m.SampleAt(g.B.StepNo, 3);
        if (!a.Ok || !b.Ok) { reason = "取样点缺失"; return double.NaN; }
        if (Math.Abs(a.Amp - b.Amp) < 1e-9) { reason = "两点电流相同"; return double.NaN; }
        reason = "";
        return Math.Abs((a.Volt - b.Volt) / (a.Amp - b.Amp)) * 1000;
    }
}
