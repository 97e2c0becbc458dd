/*
 * Runs the batch extraction over a folder tree. Collect gathers workbook files recursively, and
 * Run groups them by their containing directory. Run turns each file into one V19Row through
 * Model.Load and V19Report.Build, then saves each directory's successful rows into a workbook
 * named after that directory. Files that throw are counted and logged, and the batch carries on.
 * Collect skips that output file on later runs, so a rerun does not read its own results back in.
 * Progress goes through the optional live and onRow callbacks, and the token is checked between
 * folders and between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CellTool.Engine.Fenrong;

/// <summary>
/// 批量任务：扫描文件夹（含子文件夹）里的 Excel，每个子文件夹生成一份 “<文件夹名>.xlsx”。
/// </summary>
public static class FenrongJob
{
    public static readonly string[] Extensions = { "*.xls", "*.xlsx", "*.xlsm" };

    /// <summary>
    /// True for an .xlsx named like its directory, e.g. folder A1 holding A1.xlsx, which is exactly
    /// what OutputPathFor produces there.
    /// </summary>
    static bool IsOwnOutput(string file)
    {
        if (!string.Equals(Path.GetExtension(file), ".xlsx", StringComparison.OrdinalIgnoreCase)) return false;
        var dir = Path.GetDirectoryName(file);
        if (dir == null) return false;
        dir = dir.TrimEnd('\\', '/');
        var name = Path.GetFileName(dir);
        return string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase);
    }

    public static List<string> Collect(string folder)
    {
        var all = new List<string>();
        if (!Directory.Exists(folder)) return all;
        foreach (var ext in Extensions)
            all.AddRange(Directory.GetFiles(folder, ext, SearchOption.AllDirectories));
        var list = new List<string>();
        foreach (var f in all)
            if (!Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal) && !IsOwnOutput(f)) list.Add(f);
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    public static string OutputPathFor(string dir)
    {
        var name = Path.GetFileName(dir.TrimEnd('\\', '/'));
        // Falls back to a fixed name when the trimmed path has no last segment.
        if (string.IsNullOrEmpty(name)) name = "提取数据";
        return Path.Combine(dir, name + ".xlsx");
    }

    /// <param name="live">收到一行日志就回调。</param>
    public static Outcome Run(string folder, Action<string>? live, CancellationToken token)
        => Run(folder, live, null, token);

    /// <param name="onRow">每成功一个文件 → (文件夹, 这一行, 已完成数, 总数)，供界面实时预览。</param>
    public static Outcome Run(string folder, Action<string>? live, Action<string, V19Row, int, int>? onRow, CancellationToken token)
    {
        var result = new Outcome();
        var files = Collect(folder);
        if (files.Count == 0) { live?.Invoke("文件夹里没有 Excel 文件。"); return result; }

        var folders = new List<string>();
        // Directory keys compare case-insensitively, so differently cased spellings of one
        // directory form a single group.
        var byFolder = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            var p = Path.GetDirectoryName(f);
            if (p == null) continue;
            if (!byFolder.ContainsKey(p)) { byFolder[p] = new List<string>(); folders.Add(p); }
            byFolder[p].Add(f);
        }
        folders.Sort(StringComparer.OrdinalIgnoreCase);

        var folderNo = 0;
        var done = 0;
        foreach (var dir in folders)
        {
            if (token.IsCancellationRequested) break;
            var group = byFolder[dir];
            folderNo++;
            live?.Invoke($"[{folderNo}/{folders.Count}] {dir}");
            var rows = new List<V19Row>();
            var k = 0;
            foreach (var file in group)
            {
                // On a cancel in the middle of a folder, this loop stops, but the rows gathered so
                // far are still sorted and saved below.
                if (token.IsCancellationRequested) break;
                k++;
                var shortName = Path.GetFileName(file);
                try
                {
                    var row = V19Report.Build(Model.Load(file), live);
                    rows.Add(row);
                    result.Ok++;
                    done++;
                    // done counts successes only, across all folders, against the total file
                    // count, so it can finish below the total when files fail.
                    onRow?.Invoke(dir, row, done, files.Count);
                    live?.Invoke($"  [{k}/{group.Count}] OK  {shortName}");
                }
                catch (Exception ex)
                {
                    result.Bad++;
                    var line = $"{shortName}  ->  {ex.Message ?? "未知错误"}";
                    result.Errors.Add(line);
                    live?.Invoke($"  [{k}/{group.Count}] 跳过 {line}");
                }
            }
            // A folder with no successful file gets no output workbook and is not counted in
            // Folders.
            if (rows.Count == 0) continue;
            rows.Sort((a, b) => string.CompareOrdinal(a.Channel, b.Channel));
            live?.Invoke("  已保存 " + V19Report.Save(rows, OutputPathFor(dir)));
            result.AllRows.AddRange(rows);
            result.Folders++;
        }

        if (live != null)
        {
            live($"成功 {result.Ok} 个，失败 {result.Bad} 个");
            if (result.Errors.Count > 0)
            {
                live("失败明细：");
                foreach (var e in result.Errors) live($"  · {e}");
            }
        }
        return result;
    }
}
