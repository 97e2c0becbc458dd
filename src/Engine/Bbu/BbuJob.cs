/*
 * Scans a folder tree for Excel workbooks, loads each one through BbuModel.Load and gathers the
 * results into one BbuOutcome. Collect builds the input list: it drops files starting with ~$ and
 * any .xlsx named after its own folder, then sorts the rest case-insensitively. Run walks that
 * list in order and stops early on cancellation. It records either a row or an error line for each
 * file, and reports progress through the optional live and onRow callbacks. A file that throws is
 * counted and skipped, and the batch goes on.
 */
namespace CellTool.Engine.Bbu;

/// <summary>文件夹里整批读 BBU 表，一个文件对应一个 <see cref="BbuRow"/>。</summary>
public static class BbuJob
{
    public static readonly string[] Extensions = { "*.xlsx", "*.xlsm", "*.xls" };

    private static bool IsTemp(string file) => Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal);

    public static List<string> Collect(string folder)
    {
        var list = new List<string>();
        // A missing folder yields an empty list, which Run reports as having no Excel files.
        if (!Directory.Exists(folder)) return list;
        foreach (var pat in Extensions)
            list.AddRange(Directory.GetFiles(folder, pat, SearchOption.AllDirectories));
        var kept = new List<string>();
        foreach (var f in list)
        {
            if (IsTemp(f)) continue;
            // 和所在文件夹同名的 .xlsx 是输出文件，别把输出当输入再读一遍。
            if (string.Equals(Path.GetExtension(f), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                var d = Path.GetDirectoryName(f);
                // Example: …\A\A.xlsx is skipped because its name matches folder A; TrimEnd strips
                // any trailing separator before the folder name is taken.
                if (d != null && string.Equals(Path.GetFileNameWithoutExtension(f),
                        Path.GetFileName(d.TrimEnd('\\', '/')), StringComparison.OrdinalIgnoreCase)) continue;
            }
            kept.Add(f);
        }
        // Sorting fixes the processing and progress order regardless of the order the extension
        // patterns were searched in.
        kept.Sort(StringComparer.OrdinalIgnoreCase);
        return kept;
    }

    public static BbuOutcome Run(string folder, BbuOptions opt, Action<string>? live,
        Action<string, BbuRow, int, int>? onRow, CancellationToken token)
    {
        var outcome = new BbuOutcome();
        var files = Collect(folder);
        if (files.Count == 0) { live?.Invoke("文件夹里没有 Excel 文件。"); return outcome; }

        int done = 0;
        foreach (var f in files)
        {
            if (token.IsCancellationRequested) break;
            var name = Path.GetFileName(f);
            // The index counts both successes and failures, so it runs from 1 to Count across the
            // batch.
            live?.Invoke("[" + (done + outcome.Bad + 1) + "/" + files.Count + "] " + name);
            try
            {
                var row = BbuModel.Load(f, opt, live);
                outcome.Rows.Add(row);
                outcome.Ok++; done++;
                // onRow receives the success count only, so after a failure done lags behind the
                // position shown in the progress line.
                onRow?.Invoke(folder, row, done, files.Count);
            }
            catch (Exception ex)
            {
                outcome.Bad++;
                var why = name + "  ->  " + (ex.Message ?? "未知错误");
                outcome.Errors.Add(why);
                live?.Invoke("  跳过 " + why);
            }
        }

        // Rows are re-sorted by ordinal file name, which can differ from the case-insensitive
        // order the files were read in.
        outcome.Rows.Sort((a, b) => string.CompareOrdinal(a.File, b.File));
        live?.Invoke("成功 " + outcome.Ok + " 个，失败 " + outcome.Bad + " 个");
        if (outcome.Errors.Count > 0)
        {
            live?.Invoke("失败明细：");
            foreach (var e in outcome.Errors) live?.Invoke("  · " + e);
        }
        return outcome;
    }
}
