/*
 * Finds one current pulse in one or more CSV logs of current, voltage, time and optional
 * temperature, read one after another as a single series. AnalyzeMulti calls LoadOne for each file
 * to fill shared per-row lists, requires every file to have the same column positions, then picks
 * the start, trough, end and temperature rows by index into those lists. It then writes the first
 * file's header lines, a "#" result block and the trimmed rows, re-read from the source files. The
 * rows are kept by the same filter LoadOne used, so each row's index matches the lists. Probe
 * separately reads first time, first interval and last time. RoleOf decides column roles for every
 * reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CellTool.Engine
{
    public static class Analysis
    {
        /// <summary>
        /// Current a row must strictly exceed to count as the start of the pulse.
        /// </summary>
        public const double DefAmplitude = 10d;
        public const double DefAnchorThreshold = 1d;
        /// <summary>
        /// Seconds after a candidate end row during which current must stay at or below threshold
        /// plus tolerance.
        /// </summary>
        public const double DefAnchorRun = 0.01;
        public const double DefAnchorBackRows = 0.01;
        public const double DefAnchorTol = 1d;
        /// <summary>
        /// Seconds after the start within which the voltage trough is searched.
        /// </summary>
        public const double DefWindowSeconds = 20d;
        public const double DefPeakJitter = 0.01;
        /// <summary>
        /// Rows kept before the start row and after the end row in the written output.
        /// </summary>
        public const int DefPadRows = 100;
        public const int DefPadAfterRows = 100;
        /// <summary>
        /// Match tolerance for the standby currents 0, 0.25 and 0.5 in IsStandbyCurrent.
        /// </summary>
        private const double StandbyTol = 0.0001;

        public static string Analyze(string src, string dst = null, double? amplitude = null, double? anchorThreshold = null,
                                     double? anchorRun = null, double? anchorBackRows = null, double? windowSeconds = null,
                                     double? peakJitter = null, int? padRows = null, int? padAfterRows = null)
        {
            // Without this check a null path would reach File.Exists, which returns false for
            // null, and the caller would get the missing-file message instead.
            if (src == null) return "ERROR: 未指定源文件";
            return AnalyzeMulti(new[] { src }, dst, amplitude, anchorThreshold, anchorRun, anchorBackRows,
                                windowSeconds, peakJitter, padRows, padAfterRows);
        }

        // 输出格式器:按 10 位小数输出后去掉尾零,
        // 零值输出 "0",NaN 输出 "NaN"
        private static string Fmt(double value)
        {
            if (double.IsNaN(value)) return "NaN";
            // Fixed 10 decimals then trimmed, so 1.25 gives "1.2500000000" and then "1.25", and
            // 3.0 gives "3". A tiny negative such as -1e-11 becomes "-0.0000000000", trims to "-0",
            // and is mapped to "0" on the next line.
            var s = value.ToString("F10", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
            return s.Length == 0 || s == "-0" ? "0" : s;
        }

        // ================= 多份拼接核心 =================
        // 各份文件按顺序装载并拼成一份连续数据,列结构须与第 1 份一致,
        // 每份起始时间不得早于上一份结尾。
        public static string AnalyzeMulti(string[] srcs, string dst = null, double? amplitude = null, double? anchorThreshold = null,
                                          double? anchorRun = null, double? anchorBackRows = null, double? windowSeconds = null,
                                          double? peakJitter = null, int? padRows = null, int? padAfterRows = null)
        {
            if (srcs == null || srcs.Length == 0) return "ERROR: 未指定源文件";
            // Every path is checked before any file is read, so a missing later file stops the run
            // before any output is written.
            foreach (var s in srcs) if (!File.Exists(s)) return "ERROR: 找不到文件 " + s;

            double amp = amplitude ?? DefAmplitude;
            double at = anchorThreshold ?? DefAnchorThreshold;
            double ar = anchorRun ?? DefAnchorRun;
            double win = windowSeconds ?? DefWindowSeconds;   // 起峰后取最低电压的时间窗 s
            // The tolerance is fixed at DefAnchorTol and has no parameter.
            double tol = DefAnchorTol;                        // 锚点阈值容差
            double jit = peakJitter ?? DefPeakJitter;         // 起峰后跳过的时间 s
            int padBefore = padRows ?? DefPadRows;
            int padAfter = padAfterRows ?? DefPadAfterRows;

            if (dst == null)
            {
                var bn = Path.GetFileNameWithoutExtension(srcs[0]);
                var dir = Path.GetDirectoryName(srcs[0]);
                // For example "data/run.csv" gives "data/run_analyzed.csv", and a bare "run.csv"
                // gives "./run_analyzed.csv".
                dst = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, bn + "_analyzed.csv");
            }

            // ---------- 拼接装载 ----------
            var curList = new List<double>();    // 电流列
            var volList = new List<double>();    // 电压列
            var timeList = new List<double?>();  // 时间列
            var tempList = new List<double?>();  // 温度列(可选)
            var header = new List<string>();
            // Per file, the count of header lines up to and including the column header row; the
            // writer skips this many lines when it re-reads the file.
            var headCounts = new List<int>();
            // Per file, the count of data rows LoadOne kept; the writer adds it to rowBase to turn
            // file-local rows into global indices.
            var addedCounts = new List<int>();
            int aCol = -1, vCol = -1, tCol = -1, pCol = -1;
            // Last known time of the most recent file that had any time; a file with no parseable
            // time leaves it unchanged.
            double? prevLastT = null;
            // Comparisons with NaN are false, so a row without a time stops the forward time scans
            // below.
            Func<int, double> timeAt = no => timeList[no] ?? double.NaN;   // NaN 表示无可识别时间(不推算)

            for (int fi = 0; fi < srcs.Length; fi++)
            {
                int hc, added, fa, fv, ft, fp;
                double firstT, lastT;
                // Only the first file fills header, so the written header always comes from file
                // 1.
                var lerr = LoadOne(srcs[fi], fi == 0 ? header : null, curList, volList, timeList, tempList,
                                   out hc, out added, out firstT, out lastT, out fa, out fv, out ft, out fp, prevLastT, fi + 1);
                if (lerr != null) return lerr;
                if (fi == 0)
                {
                    aCol = fa; vCol = fv; tCol = ft; pCol = fp;
                }
                else if (fa != aCol || fv != vCol || ft != tCol || fp != pCol)
                {
                    return "ERROR: 第 " + (fi + 1) + " 份文件列结构与第 1 份不一致,无法拼接";
                }
                headCounts.Add(hc);
                addedCounts.Add(added);
                if (!double.IsNaN(lastT)) prevLastT = lastT;
            }

            int n = curList.Count;
            if (n == 0) return "ERROR: 无有效数据行";

            // 1 起峰行:首个电流 > amp 的行
            int startIdx = -1;
            // Only currents strictly above amp qualify, so negative currents never start a pulse.
            for (int i = 0; i < n; i++) if (curList[i] > amp) { startIdx = i; break; }
            // Returning here, or at the fallback check below, writes no output file.
            if (startIdx == -1) return "WARNING: 未检出起峰，已跳过";
            double testStart = timeAt(startIdx);

            // 2 起峰之前最近一次静置电流(0 / 0.25 / 0.5 A)行的电压为初始电压
            int standby = -1;
            // Scans backwards, so the standby row nearest the start wins; with none found, the
            // initial voltage is reported as N/A.
            for (int i = startIdx - 1; i >= 0; i--)
                if (IsStandbyCurrent(curList[i])) { standby = i; break; }
            double initV = standby >= 0 ? volList[standby] : double.NaN;
            bool initOk = standby >= 0;

            // ---------- 谷值:起峰 + jit 起,win 秒内电压最低的行 ----------
            double testEnd = testStart + jit;
            // For example, with the start at 100 s, jit 0.01 and win 20, the trough is searched
            // from the first row at or after 100.01 s up to the last row at or before 120 s.
            double testWinEnd = testStart + win;
            int testInd = startIdx;
            while (testInd < n && timeAt(testInd) < testEnd) testInd++;
            // If no row reaches testEnd, the search falls back to the last row alone.
            if (testInd >= n) testInd = n - 1;
            int testWinLast = testInd;
            while (testWinLast + 1 < n && timeAt(testWinLast + 1) <= testWinEnd) testWinLast++;
            int minInd = testInd;
            double minVal = volList[testInd];
            // Strict less-than keeps the earliest row when equal minima occur.
            for (int i = testInd + 1; i <= testWinLast; i++)
                if (volList[i] < minVal) { minVal = volList[i]; minInd = i; }

            // ---------- 3 回落:电流降至锚点以下,且其后 ar 秒内电流不超过 锚点+容差 ----------
            int attempt = startIdx;
            if (attempt > n - 1) attempt = n - 1;
            int anchorIdx = -1;
            // A row is accepted as the fall when its current is below at and no row within ar
            // seconds after it exceeds at+tol; with at 1, tol 1 and ar 0.01, a row of 0.5 at 50 s
            // followed by 2.5 at 50.005 s is rejected and the search moves on.
            for (int k = attempt; k < n; k++)
            {
                if (curList[k] >= at) continue;
                bool hold = true;
                double tEnd = timeAt(k) + ar;
                for (int j = k + 1; j < n; j++)
                {
                    // If a row's time is missing, tEnd is NaN, this test never breaks and the
                    // whole rest of the data is checked.
                    if (timeAt(j) > tEnd) break;
                    if (curList[j] > at + tol) { hold = false; break; }
                }
                if (hold) { anchorIdx = k; break; }
            }
            if (anchorIdx == -1) return "WARNING: 未检出回落，已跳过";

            // 结束点:从回落行向前回退到最后一个电流 ≥ 锚点的行
            int endInd = anchorIdx;
            while (endInd > startIdx && curList[endInd] < at) endInd--;
            // When the only row at or above at is the start row itself, the walk lands on startIdx
            // and the fall row is used instead.
            if (endInd <= startIdx) endInd = anchorIdx;
            double finalV = volList[endInd];
            double endTime = timeAt(endInd);
            // NaN whenever either time is missing; it is then printed as "NaN".
            double testTime = endTime - testStart;

            // 输出行范围:起峰前 padBefore 行 ~ 结束点后 padAfter 行
            int outStart = startIdx - padBefore;
            // For example a start at row index 50 with 100 pad rows clamps to index 0.
            if (outStart < 0) outStart = 0;
            int outEnd = endInd + padAfter;
            if (outEnd >= n) outEnd = n - 1;

            // ---------- 温度统计 ----------
            int maxTempIdx = -1;
            double maxTemp = double.NegativeInfinity;
            // The maximum is over all loaded rows, not just the written range; ties keep the
            // earliest row.
            for (int i = 0; i < n; i++)
            {
                if (tempList[i].HasValue && tempList[i].Value > maxTemp) { maxTemp = tempList[i].Value; maxTempIdx = i; }
            }
            bool maxTempFound = maxTempIdx >= 0;

            double endTemp = tempList[endInd] ?? double.NaN;
            bool endTempFound = !double.IsNaN(endTemp);

            // 起峰后 20 s 处(取最近行)的温度
            double temp20 = double.NaN;
            // Uses the fixed 20 s constant, not the windowSeconds argument.
            double t20 = testStart + DefWindowSeconds;
            int idx20 = startIdx;
            while (idx20 + 1 < n && timeAt(idx20 + 1) <= t20) idx20++;
            // After moving to the last row at or before t20, the next row is taken if closer; rows
            // at 119.6 and 120.3 for t20 = 120 give distances 0.4 and 0.3, so 120.3 wins.
            double d0 = Math.Abs(timeAt(idx20) - t20);
            // A missing time becomes an infinite distance, so such a row never wins the
            // comparison.
            if (double.IsNaN(d0)) d0 = double.PositiveInfinity;
            if (idx20 + 1 < n)
            {
                double d1 = Math.Abs(timeAt(idx20 + 1) - t20);
                if (double.IsNaN(d1)) d1 = double.PositiveInfinity;
                if (d1 < d0) idx20++;
            }
            if (tempList[idx20].HasValue) temp20 = tempList[idx20].Value;
            bool temp20Found = !double.IsNaN(temp20);

            double riseSpan = testTime - DefWindowSeconds;
            // For example, end temperature 45, temperature at 20 s 30 and duration 80 give
            // (45-30)/(80-20) = 0.25; a duration of 20 s or less gives N/A.
            double riseRate = endTempFound && temp20Found && riseSpan > 0d ? (endTemp - temp20) / riseSpan : double.NaN;
            bool riseFound = !double.IsNaN(riseRate);

            double startTemp = tempList[startIdx] ?? double.NaN;
            bool startFound = !double.IsNaN(startTemp);

            // ---------- 结果表头 ----------
            var meta = new StringBuilder();
            // Row numbers in this block are 1-based indices over the joined data rows, not line
            // numbers in any file.
            meta.Append("# InitialVoltage_V,").Append(initOk ? Fmt(initV) : "N/A").Append('\n');
            meta.Append("# InitialVoltageRow,").Append(initOk ? (standby + 1).ToString() : "N/A").Append('\n');
            meta.Append("# StartThreshold_A,").Append(Fmt(amp)).Append('\n');
            meta.Append("# AnchorThreshold_A,").Append(Fmt(at)).Append('\n');
            meta.Append("# StartRow,").Append(startIdx + 1).Append('\n');
            meta.Append("# EndRow,").Append(endInd + 1).Append('\n');
            meta.Append("# Duration_s,").Append(Fmt(testTime)).Append('\n');
            meta.Append("# StartTime_s,").Append(Fmt(testStart)).Append('\n');
            meta.Append("# EndTime_s,").Append(Fmt(endTime)).Append('\n');
            meta.Append("# TroughRow,").Append(minInd + 1).Append('\n');
            meta.Append("# TroughVoltage_V,").Append(Fmt(minVal)).Append('\n');
            meta.Append("# TroughTimeRel_s,").Append(Fmt(timeAt(minInd) - testStart)).Append('\n');
            meta.Append("# TroughTime_s,").Append(Fmt(timeAt(minInd))).Append('\n');
            meta.Append("# EndVoltage_V,").Append(Fmt(finalV)).Append('\n');
            meta.Append("# PadRows,").Append(padBefore).Append('\n');
            meta.Append("# MaxTemp_C,").Append(maxTempFound ? Fmt(maxTemp) : "N/A").Append('\n');
            meta.Append("# EndTemp_C,").Append(endTempFound ? Fmt(endTemp) : "N/A").Append('\n');
            meta.Append("# TempRiseRate_C_s,").Append(riseFound ? Fmt(riseRate) : "N/A").Append('\n');
            meta.Append("# StartTemp_C,").Append(startFound ? Fmt(startTemp) : "N/A").Append('\n');
            meta.Append("# ============\n");

            // ---------- 写出:原表头 + 结果表头 + 裁剪后的数据行(附相对时间列) ----------
            using (var wr = new StreamWriter(dst, false, new UTF8Encoding(true)))
            {
                // Fixes LF line ends whatever the platform default.
                wr.NewLine = "\n";
                // All header lines but the last go first, then the result block; the last header
                // line is the column header row, which gets the extra relative-time column.
                for (int i = 0; i < header.Count - 1; i++) wr.WriteLine(header[i]);
                wr.Write(meta.ToString());
                wr.WriteLine(header[header.Count - 1] + ",\"时间\"");

                int rowBase = 0;
                bool done = false;
                for (int fi = 0; fi < srcs.Length; fi++)
                {
                    // The source files are read again, and rows are kept by the same rules as in
                    // LoadOne, so global stays equal to the index into the lists.
                    using (var rd = new StreamReader(srcs[fi], Encoding.UTF8, true))
                    {
                        int skipped = 0;
                        string line;
                        while (skipped < headCounts[fi] && (line = rd.ReadLine()) != null) skipped++;
                        int local = 0;
                        while ((line = rd.ReadLine()) != null)
                        {
                            var parts = line.Split(',');
                            if (parts.Length > 0 && parts[0].Trim().Equals("DataEnd", StringComparison.OrdinalIgnoreCase)) break;
                            int need = Math.Max(aCol, vCol);
                            if (parts.Length <= need) continue;
                            string cs = Unq(parts[aCol]), vs = Unq(parts[vCol]);
                            if (cs.Length == 0 || vs.Length == 0) continue;
                            double cur, vol;
                            if (!double.TryParse(cs, NumberStyles.Float, CultureInfo.InvariantCulture, out cur)) continue;
                            if (!double.TryParse(vs, NumberStyles.Float, CultureInfo.InvariantCulture, out vol)) continue;
                            int global = rowBase + local;
                            // local advances only for rows that passed the filter, matching the
                            // count of rows LoadOne added.
                            local++;
                            if (global < outStart) continue;
                            // Past the range, the done flag also stops reading the later files.
                            if (global > outEnd) { done = true; break; }
                            var sb = new StringBuilder();
                            // Numeric cells are rewritten through Fmt and other cells lose their
                            // surrounding quotes, so cell text can differ from the source.
                            for (int c = 0; c < parts.Length; c++)
                            {
                                if (c > 0) sb.Append(',');
                                string cell = Unq(parts[c]);
                                double num;
                                if (cell.Length > 0 && double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out num))
                                    sb.Append(Fmt(num));
                                else
                                    sb.Append(cell);
                            }
                            sb.Append(',');
                            // The relative-time cell stays empty when the row has no parseable
                            // time.
                            if (timeList[global].HasValue) sb.Append(Fmt(timeList[global].Value - testStart));
                            wr.WriteLine(sb.ToString());
                        }
                    }
                    if (done) break;
                    rowBase += addedCounts[fi];
                }
            }

            string maxTempStr = maxTempFound ? Fmt(maxTemp) : "N/A";
            string startTempStr = startFound ? Fmt(startTemp) : "N/A";
            string endTempStr = endTempFound ? Fmt(endTemp) : "N/A";
            string temp20Str = temp20Found ? Fmt(temp20) : "N/A";
            string riseStr = riseFound ? Fmt(riseRate) : "N/A";
            // The summary repeats the result block plus the 20 s temperature, output bounds and
            // total row count, as space-separated key=value pairs.
            return "parts=" + srcs.Length
                 + " startRow=" + (startIdx + 1)
                 + " startTime=" + Fmt(testStart)
                 + " initialVoltage=" + (initOk ? Fmt(initV) : "N/A")
                 + " endRow=" + (endInd + 1)
                 + " endTime=" + Fmt(endTime)
                 + " duration=" + Fmt(testTime)
                 + " troughRow=" + (minInd + 1)
                 + " troughV=" + Fmt(minVal)
                 + " troughTime=" + Fmt(timeAt(minInd) - testStart)
                 + " endVoltage=" + Fmt(finalV)
                 + " maxTemp=" + maxTempStr
                 + " endTemp=" + endTempStr
                 + " temp20=" + temp20Str
                 + " riseRate=" + riseStr
                 + " startTemp=" + startTempStr
                 + " outStart=" + outStart
                 + " outEnd=" + outEnd
                 + " validRows=" + n;
        }

        // 装载一份文件,数据行追加到共用列表;headOut 非空时回填表头行
        private static string LoadOne(string path, List<string> headOut, List<double> cur, List<double> vol,
                                      List<double?> tval, List<double?> temp, out int headCount, out int added,
                                      out double firstT, out double lastT, out int aCol, out int vCol, out int tCol,
                                      out int pCol, double? prevLastT, int fileNo)
        {
            // Lines up to the first one holding both a current and a voltage column are header;
            // later lines are data until DataEnd. Rows need parseable current and voltage, while
            // time and temperature become null when unparseable. It returns an error string, or
            // null on success.
            headCount = 0;
            added = 0;
            firstT = double.NaN;
            lastT = double.NaN;
            aCol = vCol = tCol = pCol = -1;
            string name = Path.GetFileName(path);
            var head = new List<string>();
            using (var rd = new StreamReader(path, Encoding.UTF8, true))
            {
                bool inData = false;
                string line;
                while ((line = rd.ReadLine()) != null)
                {
                    var parts = line.Split(',');
                    if (!inData)
                    {
                        head.Add(line);
                        int ai = -1, vi = -1, ti = -1, pi = -1;
                        // Within one line a later cell of the same role overwrites an earlier one,
                        // so the last matching column wins.
                        for (int i = 0; i < parts.Length; i++)
                        {
                            var h = RoleOf(parts[i]);
                            if (h == "A") ai = i;
                            else if (h == "V") vi = i;
                            else if (h == "T") ti = i;
                            else if (h == "C") pi = i;
                        }
                        if (ai >= 0 && vi >= 0)
                        {
                            aCol = ai; vCol = vi; tCol = ti; pCol = pi;
                            // The time column is required, but temperature may be missing and
                            // stays -1.
                            if (ti < 0) return "ERROR: 第 " + fileNo + " 份文件(" + name + ")无可识别的 Time 列";
                            inData = true;
                        }
                        // The column header row itself is never parsed as data.
                        continue;
                    }
                    if (parts.Length > 0 && parts[0].Trim().Equals("DataEnd", StringComparison.OrdinalIgnoreCase)) break;
                    int need = Math.Max(aCol, vCol);
                    // Rows too short for the current or voltage column are dropped without
                    // counting.
                    if (parts.Length <= need) continue;
                    string cs = Unq(parts[aCol]), vs = Unq(parts[vCol]);
                    if (cs.Length == 0 || vs.Length == 0) continue;
                    double c, v;
                    if (!double.TryParse(cs, NumberStyles.Float, CultureInfo.InvariantCulture, out c)) continue;
                    if (!double.TryParse(vs, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                    double? tv = null;
                    // tCol is known to be non-negative here, since the header check rejects a
                    // missing time column.
                    if (tCol < parts.Length) { string ts = Unq(parts[tCol]); double tt; if (ts.Length > 0 && double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out tt)) tv = tt; }
                    double? pv = null;
                    if (pCol >= 0 && pCol < parts.Length) { string ps = Unq(parts[pCol]); double pp; if (ps.Length > 0 && double.TryParse(ps, NumberStyles.Float, CultureInfo.InvariantCulture, out pp)) pv = pp; }
                    cur.Add(c);
                    vol.Add(v);
                    tval.Add(tv);
                    temp.Add(pv);
                    added++;
                    if (tv.HasValue)
                    {
                        if (double.IsNaN(firstT)) firstT = tv.Value;
                        lastT = tv.Value;
                    }
                }
            }
            if (added == 0) return "ERROR: 第 " + fileNo + " 份文件(" + name + ")无有效数据行";
            // Equal times are allowed and 1e-9 of slack is tolerated; a file starting at 99.5
            // after one ending at 100 is rejected.
            if (prevLastT.HasValue && !double.IsNaN(firstT) && firstT < prevLastT.Value - 1e-9)
                return "ERROR: 第 " + fileNo + " 份文件(" + name + ")起始时间早于上一份结尾,拼接顺序有误或存在重复段";
            // The header list is filled only after all checks pass.
            if (headOut != null)
            {
                headOut.Clear();
                headOut.AddRange(head);
            }
            headCount = head.Count;
            return null;
        }

        // 读取首行时间、首两行间隔及末行时间(末尾按块反向读取),并返回表头行
        public static string Probe(string path, out double firstT, out double lastT, out double dt, out List<string> headText)
        {
            // Reads the file twice: once from the top for the header and the first two timed rows,
            // and once from the end for the last timed row.
            firstT = lastT = dt = double.NaN;
            headText = null;
            if (!File.Exists(path)) return "ERROR: 找不到文件 " + path;
            var head = new List<string>();
            int aCol = -1, vCol = -1, tCol = -1;
            using (var rd = new StreamReader(path, Encoding.UTF8, true))
            {
                string line;
                while ((line = rd.ReadLine()) != null)
                {
                    head.Add(line);
                    var parts = line.Split(',');
                    int ai = -1, vi = -1, ti = -1;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        var h = RoleOf(parts[i]);
                        if (h == "A") ai = i;
                        else if (h == "V") vi = i;
                        else if (h == "T") ti = i;
                    }
                    if (ai >= 0 && vi >= 0)
                    {
                        if (ti < 0) return "ERROR: 无可识别的 Time 列";
                        aCol = ai; vCol = vi; tCol = ti;
                        break;
                    }
                }
                // Reached when no line had both current and voltage columns.
                if (aCol < 0) return "ERROR: 文件无可用的时间数据";
                int cnt = 0;
                while ((line = rd.ReadLine()) != null)
                {
                    if (IsDataEnd(line)) break;
                    double tm;
                    if (TryProbeTime(line, aCol, vCol, tCol, out tm))
                    {
                        // The first timed row sets firstT and the second sets dt, after which
                        // reading stops; a single timed row leaves dt NaN but still succeeds.
                        if (cnt++ == 0) firstT = tm;
                        else if (cnt == 2) dt = tm - firstT;
                        if (!double.IsNaN(dt)) break;
                    }
                }
            }
            headText = head;
            if (double.IsNaN(firstT)) return "ERROR: 文件无可用的时间数据";

            long size = new FileInfo(path).Length;
            // The tail is read in chunks starting at 64 KiB and doubling, capped at the file size;
            // a 200 KiB file is read as 64, 128 and then all 200 KiB.
            long chunk = Math.Min(size, 65536L);
            while (true)
            {
                long pos = size - chunk;
                double last = double.NaN;
                bool hitEnd = false;
                using (var fs = File.OpenRead(path))
                {
                    fs.Position = pos;
                    using (var rd = new StreamReader(fs, Encoding.UTF8, true))
                    {
                        // Reading starts mid-line after a seek, so the partial first line is
                        // thrown away.
                        if (pos > 0) rd.ReadLine();   // 丢弃可能不完整的首行
                        string line;
                        while ((line = rd.ReadLine()) != null)
                        {
                            if (IsDataEnd(line)) { hitEnd = true; break; }
                            double tm;
                            if (TryProbeTime(line, aCol, vCol, tCol, out tm)) last = tm;
                        }
                    }
                }
                // A time counts only if the chunk reached DataEnd or began at the file start, so
                // lines after DataEnd in a chunk that starts past it are never taken as data.
                if (!double.IsNaN(last) && (hitEnd || pos == 0))
                {
                    lastT = last;
                    return null;
                }
                if (pos == 0) return "ERROR: 文件无可用的时间数据";
                chunk = Math.Min(size, chunk * 2);
            }
        }

        private static bool IsDataEnd(string line)
        {
            // Same DataEnd test as the loaders use, done on the first cell without splitting the
            // whole line.
            int comma = line.IndexOf(',');
            return (comma >= 0 ? line.Substring(0, comma) : line).Trim().Equals("DataEnd", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryProbeTime(string line, int aCol, int vCol, int tCol, out double time)
        {
            time = double.NaN;
            var parts = line.Split(',');
            // Keeps a row by the same rules as LoadOne, but also needs a parseable time.
            if (parts.Length <= Math.Max(aCol, vCol) || tCol >= parts.Length) return false;
            string cs = Unq(parts[aCol]), vs = Unq(parts[vCol]);
            double tmp;
            if (cs.Length == 0 || vs.Length == 0
                || !double.TryParse(cs, NumberStyles.Float, CultureInfo.InvariantCulture, out tmp)
                || !double.TryParse(vs, NumberStyles.Float, CultureInfo.InvariantCulture, out tmp))
                return false;
            string ts = Unq(parts[tCol]);
            return ts.Length > 0 && double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out time);
        }

        // 静置电流:0、±0.25 或 ±0.5 A
        private static bool IsStandbyCurrent(double a)
        {
            if (double.IsNaN(a) || double.IsInfinity(a)) return false;
            // For example -0.25005 is within 0.0001 of 0.25 and counts, while 0.2502 does not.
            return Math.Abs(a) <= StandbyTol
                || Math.Abs(Math.Abs(a) - 0.25) <= StandbyTol
                || Math.Abs(Math.Abs(a) - 0.5) <= StandbyTol;
        }

        private static string Unq(string s)
        {
            string t = s.Trim();
            // One pair of surrounding double quotes is removed and the inner text trimmed again; a
            // lone quote character is left as it is.
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"') t = t.Substring(1, t.Length - 2).Trim();
            return t;
        }

        // 按表头单元(方括号中的单位或列名)识别列的角色:A 电流 / V 电压 / T 时间 / C 温度
        private static string RoleOf(string cell)
        {
            string t = Unq(cell);
            if (t.Length == 0) return "";
            // Only the first bracketed part is used as the unit; it is uppercased, so "[mA]" and
            // "[ma]" both give current.
            var m = Regex.Match(t, @"\[([^\]]*)\]");
            string unit = m.Success ? m.Groups[1].Value.Trim().ToUpperInvariant() : "";
            // The unit is tested for A before V, so a unit containing both letters counts as
            // current.
            if (unit.Contains("A")) return "A";
            if (unit.Contains("V")) return "V";
            if (unit.Contains("°") || unit.Contains("℃") || unit.Contains("~")) return "C";
            string low = t.ToLowerInvariant();
            // Names are checked only when the unit matched nothing; "Time [s]" has unit "S", so it
            // is recognised by its name.
            if (low.StartsWith("time") || low.StartsWith("t/") || t.Contains("时间")) return "T";
            if (t.Contains("电流")) return "A";
            if (t.Contains("电压")) return "V";
            if (t.Contains("温度")) return "C";
            return "";
        }
    }
}
