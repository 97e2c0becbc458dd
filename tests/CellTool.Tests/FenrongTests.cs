/*
 * Checks the Fenrong extraction on three workbook layouts: an Info/Statis/Detail book, the same
 * book saved as .xls, and a 模板信息/工步层/记录层 book whose durations are Excel times. AssertRow holds the
 * figures that every layout must give. The last test checks that a date-time cell read as a
 * duration keeps its whole days.
 */
using CellTool.Engine.Fenrong;
using ClosedXML.Excel;
using static CellTool.Tests.Make;

namespace CellTool.Tests;

public class FenrongTests
{
    // Two isolated discharge cycles (steps 2 and 8) and one pulse triple (steps 4, 5, 6).
    // 8 s into step 4: 3.40 V at 20 A; 3 s into step 5: 3.30 V at 40 A, so DCIR = 0.10 / 20 A = 5 mΩ.
    static readonly object?[][] Statis =
    {
        Row("循环", "步次", "状态", "放电容量(mAh)", "放电能量(mWh)", "持续时间", "最高温度(℃)"),
        Row(1, 1, "静置", null, null, "0:10:00", null),
        Row(1, 2, "恒流放电", 2500, 9000, "1:00:00", 35),
        Row(1, 3, "静置", null, null, "0:10:00", null),
        Row(1, 4, "恒流放电", 5, 18, "0:00:10", 30),
        Row(1, 5, "恒流放电", 5, 18, "0:00:10", 30),
        Row(1, 6, "恒流放电", 5, 18, "0:00:10", 30),
        Row(1, 7, "静置", null, null, "0:10:00", null),
        Row(2, 8, "恒流放电", 2450, 8800, "0:59:00", 36),
    };

    /// <summary>
    /// Detail times restart in each step, so 8 s into step 4 and 3 s into step 5 are each the third
    /// row of their step.
    /// </summary>
    static readonly object?[][] Detail =
    {
        Row("步次", "电压(V)", "电流(A)", "相对时间(s)"),
        Row(4, 3.60, 20, 0), Row(4, 3.50, 20, 4), Row(4, 3.40, 20, 8), Row(4, 3.38, 20, 10),
        Row(5, 3.35, 40, 0), Row(5, 3.32, 40, 2), Row(5, 3.30, 40, 3), Row(5, 3.28, 40, 5),
        Row(6, 3.50, 20, 0),
    };

    internal static string FormatA(string path) =>
        Workbook(path, ("Info", new[] { Row("信息"), Row("电池") }), ("Statis", Statis), ("Detail", Detail));

    static void AssertRow(V19Row row)
    {
        // 03_01 appears nowhere in the sheets, so it comes from the file name 跟随工循环#3_1_0.
        Assert.Equal("03_01", row.Channel);
        Assert.Equal("恒流放电", row.Kind);
        // The two cycle rows come from steps 2 and 8; the short steps 4, 5 and 6 become the pulse
        // row instead.
        Assert.Equal(2, row.Cycles);
        // 1:00:00 becomes 60 minutes, while capacity and energy stay in the mAh and mWh they were
        // written in.
        Assert.Equal(new[] { 60, 2500, 9000, 35.0 }, row.CycleRows[0]);
        Assert.Equal(new[] { 59, 2450, 8800, 36.0 }, row.CycleRows[1]);
        var pulse = Assert.Single(row.PulseRows);
        Assert.Equal(new[] { 3.40, 20, 3.30, 40 }, pulse[..4]);
        Assert.Equal(5.0, pulse[4], 9);
    }

    [Fact]
    public void Run_extracts_a_folder_and_writes_its_summary_workbook()
    {
        var dir = Folder("批次1");
        FormatA(Path.Combine(dir, "跟随工循环#3_1_0.xlsx"));
        Other(Path.Combine(dir, "说明.xlsx"));
        var log = new List<string>();

        var outcome = FenrongJob.Run(dir, log.Add, CancellationToken.None);

        // Folders is 1 because the one folder produced a row; 说明.xlsx is the one failure.
        Assert.Equal((1, 1, 1), (outcome.Ok, outcome.Bad, outcome.Folders));
        Assert.Contains("说明.xlsx", Assert.Single(outcome.Errors));
        Assert.Contains("无法识别的报表格式", outcome.Errors[0]);
        AssertRow(Assert.Single(outcome.AllRows));

        // The summary workbook is named after its folder and written inside that folder.
        var output = Path.Combine(dir, "批次1.xlsx");
        Assert.Contains(log, l => l.Contains(output));
        using (var wb = new XLWorkbook(output))
        {
            var ws = wb.Worksheet(1);
            var head = V19Report.BuildHead(2, 1);
            Assert.Equal(head, Enumerable.Range(1, head.Length).Select(c => ws.Cell(1, c).GetString()));
            // The last column of the first data row is the pulse DCIR, 5 mΩ.
            Assert.Equal(5.0, ws.Cell(2, head.Length).GetDouble(), 9);
        }

        // A second run still sees one good file and one bad file, so the summary 批次1.xlsx written
        // into the folder is not taken as input.
        var again = FenrongJob.Run(dir, null, CancellationToken.None);
        Assert.Equal((1, 1), (again.Ok, again.Bad));
    }

    [Fact]
    public void An_xls_workbook_is_read_through_the_xls_branch()
    {
        // Data/跟随工循环#3_1_0.xls is the FormatA workbook, saved once as .xls by LibreOffice.
        var row = V19Report.Build(Model.Load(Path.Combine(AppContext.BaseDirectory, "Data", "跟随工循环#3_1_0.xls")), _ => { });
        AssertRow(row);
    }

    [Fact]
    public void Format_b_reads_step_durations_written_as_excel_times()
    {
        var path = Path.Combine(Folder(), "跟随工循环#3_1_0.xlsx");
        // Each duration string is parsed to a TimeSpan, so the workbook stores it as an Excel time
        // rather than as text.
        var steps = Statis.Select((r, i) => i == 0
            ? Row("循环序号", "累计工步序号", "工步状态", "放电容量(mAh)", "放电能量(mWh)", "步骤时间", "温度(℃)")
            : Row(r[0], r[1], r[2], r[3], r[4], TimeSpan.Parse((string)r[5]!), r[6])).ToArray();
        // Only the header of the step column changes; the detail rows are reused unchanged.
        var records = Detail.Select((r, i) => i == 0 ? Row("累计工步序号", "电压(V)", "电流(A)", "相对时间(s)") : r).ToArray();
        Workbook(path, ("模板信息", new[] { Row("型号"), Row("X1") }), ("工步层", steps), ("记录层", records));

        var model = Model.Load(path);

        Assert.Equal("模板信息", model.Format);
        AssertRow(V19Report.Build(model, _ => { }));
    }

    [Fact]
    public void A_time_read_as_a_date_keeps_its_whole_days()
    {
        // 25:30:00 in a date-time cell is the serial 1.0625, which the reader gives as 1900-01-01 01:30.
        var path = Workbook(Path.Combine(Folder(), "t.xlsx"), ("Detail", new[] { Row("相对时间"), Row(new DateTime(1900, 1, 1, 1, 30, 0)) }));
        // 25.5 h is 91800 s; keeping only the time of day would give 5400 s.
        Assert.Equal(91800, Book.Read(path)[0].Sec(1, 0), 6);
    }
}
