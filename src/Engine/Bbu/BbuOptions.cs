namespace CellTool.Engine.Bbu;

/// <summary>
/// BBU 分选循环取数的口径。
///
/// <c>Pulse1Sec</c> 和 <c>Pulse2Sec</c> 决定采哪个点；
/// <c>DcirRefAmp</c> 只是换除数（0 = 用实测差），不换采样点。
/// 两个预设就是它们的不同取值。
/// </summary>
public sealed class BbuOptions
{
    /// 预设。「自动」按波谷电压推断：读得到就是「波谷」，否则「循环」。
    public string Preset = "自动";

    /// 脉冲 1 / 脉冲 2 的采样秒数。
    public double Pulse1Sec = 1.0;
    public double Pulse2Sec = 30.0;

    /// DCIR 除数用的参考电流(A)。0 表示用实测电流差。
    public double DcirRefAmp = 60.0;

    /// 波谷电压：取第几段恒功率放电里过程时间不超过这么多秒的最低电压。
    public double BogWindow = 30.0;
    public int BogSegment = 2;

    /// 只把连续三步以上的放电段当作脉冲组。
    public bool PulseThreeSteps;

    /// <summary>
    /// The cycle preset samples at 8 s and 3 s and divides by the measured current difference.
    /// </summary>
    public static BbuOptions Cycle() => new BbuOptions { Preset = "循环", Pulse1Sec = 8, Pulse2Sec = 3, DcirRefAmp = 0, PulseThreeSteps = true };
    /// <summary>
    /// The dip preset samples at 1 s and 30 s and divides by a fixed 60 A.
    /// </summary>
    public static BbuOptions Bog() => new BbuOptions { Preset = "波谷", Pulse1Sec = 1, Pulse2Sec = 30, DcirRefAmp = 60 };
}
