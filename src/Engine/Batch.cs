/*
 * Groups the CSV files of one folder into recordings and analyses each recording as one joined
 * series. Files are taken in case-insensitive name order, and outputs ending in _analyzed.csv are
 * left out. Each file is probed for its first time, last time and step. A file joins the previous
 * recording only when that recording's last file filled a whole chunk and this file does not start
 * before it ended. Each recording then goes to Analysis.AnalyzeMulti, and its result line is
 * passed to live.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CellTool.Engine
{
    /// <summary>按目录批量分析：分块写出的 CSV 按时间接回一段记录，每段记录出一份 "_analyzed.csv"。</summary>
    public static class Batch
    {
        public static void RunFolder(string sourceFolder, string outputFolder, long chunkRows, double amplitude,
                                     double anchorThreshold, double anchorRun, double anchorBackRows,
                                     double windowSeconds, int padRows, Action<string> live)
        {
            var files = new List<string>();
            foreach (var f in Directory.GetFiles(sourceFolder, "*.csv", SearchOption.TopDirectoryOnly))
                if (!f.EndsWith("_analyzed.csv", StringComparison.OrdinalIgnoreCase)) files.Add(f);
            files.Sort(StringComparer.OrdinalIgnoreCase);
            if (files.Count == 0) { live?.Invoke("目录里没有 CSV 文件。"); return; }

            // 上一份写满一块、且这一份不早于它的结尾，就是同一段记录的下一份。
            var recordings = new List<List<string>>();
            bool prevFull = false;
            double prevLast = double.NaN;
            foreach (var f in files)
            {
                // A file that fails to probe is reported and clears prevFull, so the next file
                // starts a new recording instead of joining across the bad one.
                var err = Analysis.Probe(f, out double firstT, out double lastT, out double dt, out _);
                if (err != null) { live?.Invoke(Path.GetFileName(f) + "  ->  " + err); prevFull = false; continue; }
                if (prevFull && firstT >= prevLast) recordings[recordings.Count - 1].Add(f);
                else recordings.Add(new List<string> { f });
                // The row count is recovered from the time span. For example, first 0, last 3 and
                // step 1 give 4 rows, which counts as full when chunkRows is 4.
                prevFull = Math.Round((lastT - firstT) / dt) + 1 >= chunkRows;
                prevLast = lastT;
            }

            foreach (var parts in recordings)
            {
                // The output is named after the first part, so a1.csv and a2.csv joined together
                // give a1_analyzed.csv.
                var dst = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(parts[0]) + "_analyzed.csv");
                var result = Analysis.AnalyzeMulti(parts.ToArray(), dst, amplitude, anchorThreshold, anchorRun,
                                                   anchorBackRows, windowSeconds, null, padRows, null);
                live?.Invoke(Path.GetFileName(parts[0]) + "（" + parts.Count + " 份）：" + result);
            }
            live?.Invoke("共分析 " + recordings.Count + " 段记录。");
        }
    }
}
