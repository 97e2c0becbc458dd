/*
 * Builds BBU workbooks with a process sheet and a detail sheet, then checks how BbuJob, BbuModel,
 * BbuTable and BbuRename read them. In the detail sheet, the voltage at row k of a step is v0 −
 * slope × k, and the current is written as a negative number. The expected values below are traced
 * from this rule.
 */
using System.Globalization;
using CellTool.Engine.Bbu;
using static CellTool.Tests.Make;

namespace CellTool.Tests;

public class BbuTests
{
    // 过程数据: constant-power cycles at steps 2 and 8 around a three-step pulse group (4, 5, 6).
    // 明细数据 holds the discharge steps only, their times step by 0.1 s as text from 0.2 s, so
    // one row after another is 0.4 − 0.3 = 0.10000000000000003 s apart.
    internal static string Book(string path, string channel, bool dipReadable = true)
    {
        // There is one process row per step; only the two constant-power steps carry capacity in
        // Ah, energy in Wh and a peak temperature.
        var pd = new List<object?[]> { Row("通道号", "工步号", "工作模式", "过程时间", "容量(Ah)", "能量(Wh)", "最高温度(℃)") };
        foreach (var (step, mode, time, cap, energy, temp) in new (int, string, string, double?, double?, double?)[]
        {
            (1, "静置", "0:10:00", null, null, null), (2, "恒功率放电", "1:00:00", 2.5, 120, 40),
            (3, "静置", "0:10:00", null, null, null), (4, "恒流放电", "0:00:10", null, null, null),
            (5, "恒流放电", "0:00:31", null, null, null), (6, "恒流放电", "0:00:01", null, null, null),
            (7, "静置", "0:10:00", null, null, null), (8, "恒功率放电", "0:59:00", 2.4, 115, 41),
            (9, "静置", "0:10:00", null, null, null),
        })
            pd.Add(Row(channel, step, mode, time, cap, energy, temp));

        // When dipReadable is false, the detail sheet's mode column gets another header. The
        // second test shows that the model then falls back to the 循环 preset with a NaN Bog.
        var dt = new List<object?[]> { Row("工步号", dipReadable ? "工作模式" : "模式", "过程时间", "总电压", "电流(A)") };
        // Step 4 has 100 rows, so its times run from 0.2 s to 10.1 s; step 5 has 310 rows,
        // reaching 31.1 s.
        foreach (var (step, mode, rows, v0, slope, amp) in new[]
        {
            (2, "恒功率放电", 5, 3.50, 0.01, 30.0), (4, "恒流放电", 100, 3.60, 0.001, 20.0),
            (5, "恒流放电", 310, 3.40, 0.0005, 60.0), (6, "恒流放电", 10, 3.30, 0.001, 20.0),
            (8, "恒功率放电", 5, 3.30, 0.01, 30.0),
        })
            for (int k = 0; k < rows; k++)
                dt.Add(Row(step, mode, ((k + 2) / 10.0).ToString("0.0", CultureInfo.InvariantCulture), v0 - slope * k, -amp));

        return Workbook(path, ("过程数据", pd), ("明细数据", dt));
    }

    [Fact]
    public void Run_reads_a_bbu_file_with_the_dip_preset_and_the_table_formats_it()
    {
        var dir = Folder();
        Book(Path.Combine(dir, "bbu1.xlsx"), "3");
        Other(Path.Combine(dir, "bad.xlsx"));

        // bad.xlsx has no process sheet and counts as the one failure with its own error, while
        // bbu1.xlsx yields the one row.
        var outcome = BbuJob.Run(dir, new BbuOptions(), null, null, CancellationToken.None);

        Assert.Equal((1, 1), (outcome.Ok, outcome.Bad));
        Assert.Contains("bad.xlsx", Assert.Single(outcome.Errors));
        Assert.Contains("缺少「过程数据」工作表", outcome.Errors[0]);
        var row = Assert.Single(outcome.Rows);
        Assert.Equal(("3", "恒功率放电", "波谷"), (row.Channel, row.Kind, row.Preset));
        // 3.26 V equals the last detail voltage of step 8: 3.30 − 0.01 × 4.
        Assert.Equal(3.26, row.Bog, 9);
        // Cycle figures come out in minutes, mAh, mWh and °C: 1:00:00 gives 60, 2.5 Ah gives 2500
        // and 120 Wh gives 120000.
        Assert.Equal(new[] { 60, 2500, 120000, 40.0 }, row.Cycles[0]);
        Assert.Equal(new[] { 59, 2400, 115000, 41.0 }, row.Cycles[1]);
        // 1 s into step 4 is row 11 of the step, 30 s into step 5 is row 301: 60 A divides.
        var pulse = Assert.Single(row.Pulses);
        // The values are 3.60 − 0.001 × 11 = 3.589 V for step 4 and 3.40 − 0.0005 × 301 = 3.2495 V
        // for step 5.
        Assert.Equal(3.589, pulse[0], 9);
        Assert.Equal(20, pulse[1], 9);
        Assert.Equal(3.2495, pulse[2], 9);
        Assert.Equal(60, pulse[3], 9);
        // Under the dip preset the difference is divided by the 60 A of the second point: (3.589 −
        // 3.2495) / 60 × 1000 ≈ 5.658 mΩ, shown as 5.66.
        Assert.Equal((3.589 - 3.2495) / 60 * 1000, pulse[4], 9);

        var table = BbuTable.Build(outcome.Rows, new BbuOptions());
        // The header has four fixed columns, four columns for each of three cycles and five for
        // each of three pulses; slots beyond the data stay blank.
        Assert.Equal(4 + 4 * 3 + 5 * 3, table.Head.Length);
        var cells = table.Head.Zip(Assert.Single(table.Rows)).ToDictionary(p => p.First, p => p.Second);
        Assert.Equal("3.260", cells["波谷电压(V)"]);
        Assert.Equal("120000.00", cells["第一次放电能量(mWh)"]);
        Assert.Equal("", cells["第三次放电时间(min)"]);
        Assert.Equal("3.59", cells["脉冲1 1s末电压(V)"]);
        Assert.Equal("60.00", cells["脉冲1 30s电流(A)"]);
        Assert.Equal("5.66", cells["脉冲1 DCIR(mΩ)"]);
        Assert.Equal("", cells["脉冲3 DCIR(mΩ)"]);
    }

    [Fact]
    public void Without_a_readable_dip_the_cycle_preset_divides_by_the_measured_currents()
    {
        var path = Book(Path.Combine(Folder(), "bbu1.xlsx"), "3", dipReadable: false);

        var row = BbuModel.Load(path, new BbuOptions(), null);

        Assert.Equal(("循环", 8.0, 3.0), (row.Preset, row.P1, row.P2));
        Assert.True(double.IsNaN(row.Bog));
        // 8 s into step 4 is row 81 of the step, 3 s into step 5 is row 31.
        var pulse = Assert.Single(row.Pulses);
        // The values are 3.60 − 0.001 × 81 = 3.519 V and 3.40 − 0.0005 × 31 = 3.3845 V.
        Assert.Equal(3.519, pulse[0], 9);
        Assert.Equal(3.3845, pulse[2], 9);
        // This preset divides by 40, the difference of the measured currents 60 − 20, not by 60 as
        // the dip preset does.
        Assert.Equal((3.519 - 3.3845) / 40 * 1000, pulse[4], 9);
    }

    [Fact]
    public void Rename_puts_the_channel_in_front_of_each_file_name()
    {
        var dir = Folder();
        Book(Path.Combine(dir, "a.xlsx"), "3");
        Book(Path.Combine(dir, "b.xlsx"), "7");
        Other(Path.Combine(dir, "notes.xlsx"));
        var log = new List<string>();

        // notes.xlsx cannot be loaded as a BBU model, so it is skipped and only two files count.
        Assert.Equal(2, BbuRename.Run(dir, log.Add));

        Assert.Equal(new[] { "3_a.xlsx", "7_b.xlsx", "notes.xlsx" },
                     Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Contains("a.xlsx -> 3_a.xlsx", log);
        Assert.Contains(log, l => l.Contains("跳过 notes.xlsx"));
        // A second run finds both names already prefixed and renames nothing.
        Assert.Equal(0, BbuRename.Run(dir, null));
    }
}
