/*
 * Batch-processes every file in a chosen folder in the background, using the engine's default
 * analysis parameters and a chunk size entered by the user. The folder is passed to
 * Engine.Batch.RunFolder as both source and output. Progress reaches the log in two ways: status
 * lines from the page go through the queued, timer-drained Log, and messages from the worker go
 * through PushLive, which writes at once. IsRunning is read from the button state, which is false
 * from Run_Click until its continuation runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CellTool.Controls
{
    /// <summary>「批处理放电」标签页：按目录分块批处理，日志直写本界面 LogBox。</summary>
    public partial class BatchPage : UserControl
    {
        /// <summary>当前任务是否在运行（供主窗口关闭拦截使用）。</summary>
        public bool IsRunning => !RunBtn.IsEnabled;

        /// <summary>
        /// Same lazy, UI-thread drain timer as the queued log in the analysis page: one line per 80
        /// ms tick, stopping when the queue empties.
        /// </summary>
        private DispatcherTimer? _drain;
        private readonly Queue<string> _q = new();

        public BatchPage()
        {
            InitializeComponent();
        }

        private void FolderBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) FolderBox.Text = dlg.SelectedPath;
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            string folder = FolderBox.Text.Trim();
            if (folder.Length == 0) { Log("请选分析目录。"); return; }
            if (!System.IO.Directory.Exists(folder)) { Log("分析目录不存在：" + folder); return; }

            // A blank, non-numeric, zero or negative entry falls back to 1000000 without notice;
            // "500" gives 500 and "-5" gives 1000000.
            long chunk = 1000000;
            if (long.TryParse(ChunkBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out long cv) && cv > 0)
                chunk = cv;

            RunBtn.IsEnabled = false;
            // Queued lines appear on a later timer tick, while PushLive writes at once, so worker
            // lines can show up before this one.
            Log("处理中，请稍候...");
            // None of the page's own analysis inputs are used here; every parameter passed is an
            // Engine.Analysis default.
            Task.Run(() => Engine.Batch.RunFolder(folder, folder, chunk,
                    Engine.Analysis.DefAmplitude, Engine.Analysis.DefAnchorThreshold, Engine.Analysis.DefAnchorRun,
                    Engine.Analysis.DefAnchorBackRows, Engine.Analysis.DefWindowSeconds, Engine.Analysis.DefPadRows,
                    (msg) => PushLive(msg)))
                .ContinueWith(t =>
                {
                    RunBtn.IsEnabled = true;
                    // GetBaseException unwraps the task's AggregateException to the innermost
                    // error message.
                    if (t.IsFaulted) Log("出错：" + (t.Exception?.GetBaseException()?.Message ?? "未知错误"));
                    else Log("全部完成。");
                    // Both inputs are reset after success and after failure alike.
                    FolderBox.Text = "";
                    ChunkBox.Text = "1000000";
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // 实时日志尾随显示（Invoke 确保回调上下文安全）
        private void PushLive(string msg)
        {
            Action append = () =>
            {
                LogBox.AppendText(msg + Environment.NewLine);
                LogBox.ScrollToEnd();
            };
            // On the UI thread the text is appended directly; from the worker, Invoke blocks it
            // until the text is written, so output keeps pace with the UI.
            if (Dispatcher.CheckAccess()) append();
            else Dispatcher.Invoke(append);
        }

        private void Log(string msg)
        {
            _q.Enqueue(msg);
            if (_drain == null)
            {
                _drain = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                _drain.Tick += (s, e2) =>
                {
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
