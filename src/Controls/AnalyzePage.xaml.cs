/*
 * Runs a discharge-segment analysis on one CSV file in the background and shows the results in a
 * log box. The constructor fills the parameter boxes with the engine defaults. Run_Click parses
 * those boxes back, calls Engine.Analysis.Analyze on a thread-pool task, and handles the reply on
 * the UI thread. The reply is a string of space-separated key=value tokens, which is turned into
 * labelled log lines. Log messages go into a queue, and a DispatcherTimer writes them out one per
 * tick, so they appear line by line.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CellTool.Controls
{
    /// <summary>「放电片段分析」标签页：参数底栏收纳、后台执行、日志尾随刷新。</summary>
    public partial class AnalyzePage : UserControl
    {
        /// <summary>
        /// Created on the first Log call and reused afterwards; it runs on the UI thread, and so
        /// does every Log caller here, so the plain Queue is only touched from that thread.
        /// </summary>
        private DispatcherTimer? _drain;
        private readonly Queue<string> _q = new();

        public AnalyzePage()
        {
            InitializeComponent();
            // The defaults are formatted with the invariant culture so they round-trip through the
            // invariant parse in Run_Click; under a comma-decimal culture, a value such as 0,5
            // would fail that parse.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            AmpBox.Text = Engine.Analysis.DefAmplitude.ToString(inv);
            AthrBox.Text = Engine.Analysis.DefAnchorThreshold.ToString(inv);
            WsecBox.Text = Engine.Analysis.DefWindowSeconds.ToString(inv);
            ArunBox.Text = Engine.Analysis.DefAnchorRun.ToString(inv);
            JitterBox.Text = Engine.Analysis.DefPeakJitter.ToString(inv);
            PadBox.Text = Engine.Analysis.DefPadRows.ToString(inv);
            PadAfterBox.Text = Engine.Analysis.DefPadAfterRows.ToString(inv);
        }

        private void SrcBrowse_Click(object sender, RoutedEventArgs e)
        {
            var d = new OpenFileDialog { Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*", CheckFileExists = true };
            // ShowDialog returns bool?, and only an explicit true (OK) copies the path; cancel or
            // null leaves the box unchanged.
            if (d.ShowDialog(Window.GetWindow(this)) == true) SrcBox.Text = d.FileName;
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            string src = SrcBox.Text.Trim();
            if (src.Length == 0) { Log("请选择源 CSV 文件。"); return; }
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // spaces but no thousands separator, so "1e-3" parses and "1,000" is rejected; each
            // failure logs and returns before the button is disabled.
            if (!double.TryParse(AmpBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double amp)) { Log("起峰电流_A 需为数字。"); return; }
            if (!double.TryParse(AthrBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double athr)) { Log("回落电流_A 需为数字。"); return; }
            if (!double.TryParse(WsecBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double wsec)) { Log("波谷窗口_s 需为数字。"); return; }
            if (!double.TryParse(ArunBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double arun)) { Log("回落稳定_s 需为数字。"); return; }
            if (!double.TryParse(JitterBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double jitter)) { Log("起峰波动 需为数字。"); return; }
            // The two row counts are parsed with int.TryParse using the current culture, not the
            // invariant one used for the doubles.
            if (!int.TryParse(PadBox.Text.Trim(), out int pad)) { Log("起峰垫行 需为整数。"); return; }
            if (!int.TryParse(PadAfterBox.Text.Trim(), out int padAfter)) { Log("回落垫行 需为整数。"); return; }

            // Disabled so a second run cannot start while one is in flight; the continuation turns
            // it back on whatever the outcome.
            RunBtn.IsEnabled = false;
            Task.Run(() =>
            {
                try
                {
                    // Any exception is turned into an "ERROR: " string, so the continuation can
                    // read t.Result without it throwing for an analysis failure.
                    return Engine.Analysis.Analyze(src, null,
                        amp, athr, arun, null, wsec, jitter, pad, padAfter);
                }
                catch (Exception ex) { return "ERROR: " + ex.Message; }
            }).ContinueWith(t =>
            {
                // This continuation runs on the synchronization context captured in the click
                // handler, so it may update controls directly.
                RunBtn.IsEnabled = true;
                string result = t.Result;
                // On an error or warning the raw text is logged and the source box is left filled,
                // so the same file can be rerun.
                if (result.StartsWith("ERROR:") || result.StartsWith("WARNING:")) { Log(result); return; }

                var kv = new Dictionary<string, string>();
                // For example, "startTime=1.2 endTime=3.4" gives startTime→"1.2" and
                // endTime→"3.4"; tokens with no '=' or a leading '=' are skipped, and a repeated
                // key keeps its last value.
                foreach (string tok in result.Split(' '))
                {
                    int eq = tok.IndexOf('=');
                    if (eq > 0) kv[tok[..eq]] = tok[(eq + 1)..];
                }
                // The output path is only built here for display: C:\data\cell.csv is shown as
                // C:\data\cell_analyzed.csv.
                string outPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(src)!, System.IO.Path.GetFileNameWithoutExtension(src) + "_analyzed.csv");
                Log("分析完成 -> " + outPath);
                // A key missing from the reply is shown as an empty value through Get, not as an
                // error.
                Log("  初始电压_v = "  + Get(kv, "initialVoltage"));
                Log("  起峰时间_s = "  + Get(kv, "startTime"));
                Log("  回落时间_s = "  + Get(kv, "endTime"));
                Log("  放电时长_s = "  + Get(kv, "duration"));
                Log("  波谷电压_v = "  + Get(kv, "troughV"));
                Log("  波谷时间_s = "  + Get(kv, "troughTime"));
                Log("  最高温度_t = "  + Get(kv, "maxTemp"));
                Log("  截止电压_v = "  + Get(kv, "endVoltage"));
                Log("  截止温度_t = "  + Get(kv, "endTemp"));
                Log("  温升速率_t/s = " + Get(kv, "riseRate"));
                // Cleared only after success, so the next run needs a new file choice.
                SrcBox.Text = "";
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static string Get(Dictionary<string, string> kv, string key) =>
            kv.TryGetValue(key, out var v) ? v : "";

        private void ToggleParams_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than Visible, including Hidden, counts as hidden, so the click shows
            // the panel.
            bool show = ParamsBody.Visibility != Visibility.Visible;
            ParamsBody.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ParamsArrow.Text = show ? "▾" : "▸";
        }

        private void Log(string msg)
        {
            _q.Enqueue(msg);
            if (_drain == null)
            {
                // At 80 ms per line, the eleven lines logged after a success take about 0.9 s to
                // appear.
                _drain = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                _drain.Tick += (s, e2) =>
                {
                    // Each tick writes at most one message; the timer stops once the queue is
                    // empty, and the next Log call starts it again.
                    if (_q.Count > 0)
                    {
                        LogBox.AppendText(_q.Dequeue() + Environment.NewLine);
                        LogBox.ScrollToEnd();
                    }
                    else _drain.Stop();
                };
            }
            if (!_drain.IsEnabled) _drain.Start();
        }
    }
}
