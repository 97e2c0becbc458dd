/*
 * Checks the pulse analysis on small generated CSV logs: a single file, a refused file and a
 * skipped file, parts joined in time order, and folder batching. Every file is written into a
 * fresh folder from Make.Folder. Results are compared with Expected, which holds the pulse figures
 * that the rows below must give.
 */
using CellTool.Engine;
using static CellTool.Tests.Make;

namespace CellTool.Tests;

public class AnalysisTests
{
    /// <summary>
    /// Two metadata lines come before the column titles, and the analyzed output is expected to
    /// keep them at its top.
    /// </summary>
    const string Head = "Device,Tester 1\nDate,2026-01-01\nTime[s],Current[A],Voltage[V],Temp[℃]\n";

    // Standby at 0 A (written -0.0 in row 2), a pulse above 10 A from t = 2, back under 1 A at t = 5.
    static readonly string[] Rows =
    {
        "0,0,4.0,25", "1,-0.0,4.0,25", "2,15,3.8,26", "3,15,3.6,27", "4,15,3.7,28", "5,0.5,3.9,29", "6,0,3.95,28",
    };

    static string Csv(string dir, string name, IEnumerable<string> rows, string head = Head)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, head + string.Join("\n", rows) + "\n");
        return path;
    }

    /// <summary>
    /// troughTime=1 is measured from the pulse start at t = 2, while the written TroughTime_s is
    /// the absolute time 3.
    /// </summary>
    const string Expected = "startRow=3 startTime=2 initialVoltage=4 endRow=5 endTime=4 duration=2 troughRow=4 troughV=3.6 "
                          + "troughTime=1 endVoltage=3.7 maxTemp=29 endTemp=28 temp20=28 riseRate=N/A startTemp=26";

    [Fact]
    public void Analyze_finds_the_pulse_and_writes_the_cropped_rows_after_its_results()
    {
        var src = Csv(Folder(), "log.csv", Rows);

        // With one row of padding on each side, the output keeps rows from t = 1 to t = 5. Each
        // row gets an extra time column counted from the pulse start, running from -1 to 3.
        var result = Analysis.Analyze(src, padRows: 1, padAfterRows: 1);

        Assert.Equal("parts=1 " + Expected + " outStart=1 outEnd=5 validRows=7", result);
        var lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(src)!, "log_analyzed.csv"));
        Assert.Equal(new[] { "Device,Tester 1", "Date,2026-01-01", "# InitialVoltage_V,4" }, lines[..3]);
        Assert.Contains("# TroughTimeRel_s,1", lines);
        Assert.Contains("# TroughTime_s,3", lines);
        int titles = Array.IndexOf(lines, "Time[s],Current[A],Voltage[V],Temp[℃],\"时间\"");
        Assert.Equal("# ============", lines[titles - 1]);
        // -0.0 comes back as 0 and 4.0 as 4, so the rows are rewritten as numbers rather than
        // copied as text.
        Assert.Equal(new[] { "1,0,4,25,-1", "2,15,3.8,26,0", "3,15,3.6,27,1", "4,15,3.7,28,2", "5,0.5,3.9,29,3" },
                     lines[(titles + 1)..]);
    }

    [Fact]
    public void Analyze_refuses_a_file_without_a_time_column_and_skips_one_without_a_pulse()
    {
        var dir = Folder();
        var noTime = Csv(dir, "a.csv", new[] { "1,4.0" }, "Current[A],Voltage[V]\n");
        // Two standby rows never reach the pulse current, so this file gives a warning and is
        // skipped rather than refused with an error.
        var noPulse = Csv(dir, "b.csv", Rows.Take(2));

        Assert.Equal("ERROR: 第 1 份文件(a.csv)无可识别的 Time 列", Analysis.Analyze(noTime));
        Assert.Equal("WARNING: 未检出起峰，已跳过", Analysis.Analyze(noPulse));
    }

    [Fact]
    public void AnalyzeMulti_joins_parts_in_time_order_and_refuses_them_out_of_order()
    {
        var dir = Folder();
        var first = Csv(dir, "p1.csv", Rows.Take(3));
        var second = Csv(dir, "p2.csv", Rows.Skip(3));

        // Split after the third row, the parts give the same pulse figures as the whole file. No
        // padding is passed here, and outStart 0 to outEnd 6 spans all seven rows.
        Assert.Equal("parts=2 " + Expected + " outStart=0 outEnd=6 validRows=7",
                     Analysis.AnalyzeMulti(new[] { first, second }));
        // In reverse order the second part starts before the first one ends, so the join is
        // refused, naming p1.csv as part 2.
        Assert.Equal("ERROR: 第 2 份文件(p1.csv)起始时间早于上一份结尾,拼接顺序有误或存在重复段",
                     Analysis.AnalyzeMulti(new[] { second, first }));
    }

    [Fact]
    public void Batch_joins_a_full_chunk_with_the_part_after_it()
    {
        var dir = Folder();
        // With chunkRows 4, the four rows of a1.csv fill a chunk and a2.csv starts after it, so
        // the two join. b.csv follows a part that is not full, so it stays a recording of its own.
        Csv(dir, "a1.csv", Rows.Take(4));
        Csv(dir, "a2.csv", Rows.Skip(4));
        Csv(dir, "b.csv", Rows);
        // The second pass shows that _analyzed.csv files already in the folder are not read back
        // as input.
        for (int run = 0; run < 2; run++)
        {
            var log = new List<string>();

            Batch.RunFolder(dir, dir, 4, 10.0, 1.0, 0.01, 0.01, 20.0, 100, log.Add);

            Assert.Equal(new[] { "a1_analyzed.csv", "b_analyzed.csv" },
                         Directory.GetFiles(dir, "*_analyzed.csv").Select(Path.GetFileName).Order(StringComparer.Ordinal));
            Assert.StartsWith("a1.csv", log[0]);
            Assert.Contains("parts=2 " + Expected, log[0]);
            Assert.StartsWith("b.csv", log[1]);
            Assert.Contains("parts=1 " + Expected, log[1]);
            Assert.Equal("共分析 2 段记录。", log[2]);
        }
    }
}
