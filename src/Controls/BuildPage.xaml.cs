/*
 * Lets the user pick a save folder, an Excel template and a config workbook, then runs
 * Builder.BuildAll on a background task. The template path and save folder are remembered in text
 * files under the local application data folder, and the constructor restores them into their
 * boxes. Run_Click checks all three paths, then disables its button until the continuation
 * re-enables it on the UI thread and logs the results. Log messages go into a queue that a timer
 * writes out one per 80 ms tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CellTool.Engine;
using WinForms = System.Windows.Forms;

namespace CellTool.Controls
{
    public partial class BuildPage : UserControl
    {
        /// <summary>
        /// Holds the remembered-path files; the constructor creates it so later WriteAllText calls
        /// have a folder to write into.
        /// </summary>
        private readonly string _configDir;
        /// <summary>
        /// Created by the first Log call and reused afterwards; it stops itself when the queue is
        /// empty.
        /// </summary>
        private DispatcherTimer _drain;

        public BuildPage()
        {
            InitializeComponent();
            _configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CellTool");
            // CreateDirectory raises no error when the folder already exists.
            Directory.CreateDirectory(_configDir);
            MemTplPath = Path.Combine(_configDir, "build_tpl.txt");
            MemSaveDir = Path.Combine(_configDir, "build_savedir.txt");

            // The stored file holds only the path text, which is put into the box untrimmed.
            if (File.Exists(MemTplPath))
                TplBox.Text = File.ReadAllText(MemTplPath);
            if (File.Exists(MemSaveDir))
                SaveDirBox.Text = File.ReadAllText(MemSaveDir);
        }

        /// <summary>
        /// Both are set once in the constructor and point inside _configDir.
        /// </summary>
        public string MemTplPath { get; private set; }
        public string MemSaveDir { get; private set; }

        private void SaveDirBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new WinForms.FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                {
                    SaveDirBox.Text = dlg.SelectedPath;
                    // A picked folder is saved at once; text typed into the box is not saved.
                    File.WriteAllText(MemSaveDir, dlg.SelectedPath);
                }
            }
        }

        private void OpenBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel 文件 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                TplBox.Text = dlg.FileName;
                // Picking a template saves it at once, while SavePath_Click saves whatever was
                // typed.
                File.WriteAllText(MemTplPath, dlg.FileName);
            }
        }

        /// <summary>
        /// The config file is never written to disk; it lives only in CfgBox for the next run.
        /// </summary>
        private void CfgBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel 文件 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*"
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            {
                CfgBox.Text = dlg.FileName;
            }
        }

        private void SavePath_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text counts as empty, and the trimmed text is what gets stored.
            if (TplBox.Text.Trim().Length == 0)
            {
                Log("还没有模板文件。");
                return;
            }
            File.WriteAllText(MemTplPath, TplBox.Text.Trim());
            Log("已记住模板文件：" + TplBox.Text.Trim());
        }

        private void ClearPath_Click(object sender, RoutedEventArgs e)
        {
            TplBox.Text = "";
            // Failed deletion is ignored, so the box is still cleared and the message still
            // logged.
            try { if (File.Exists(MemTplPath)) File.Delete(MemTplPath); } catch { }
            Log("模板已清除。");
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            var saveDir = SaveDirBox.Text.Trim();
            var tpl = TplBox.Text.Trim();
            var cfg = CfgBox.Text.Trim();

            // Emptiness is checked before existence, and only the first failing check is logged.
            if (saveDir.Length == 0) { Log("请填保存目录。"); return; }
            if (tpl.Length == 0) { Log("请选模板文件。"); return; }
            if (cfg.Length == 0) { Log("请选配置文件。"); return; }
            if (!Directory.Exists(saveDir)) { Log("保存目录不存在：" + saveDir); return; }
            if (!File.Exists(tpl)) { Log("模板文件不存在：" + tpl); return; }
            if (!File.Exists(cfg)) { Log("配置文件不存在：" + cfg); return; }

            // Keeps a second build from starting while one is running; the continuation turns it
            // back on for both failure and success.
            RunBtn.IsEnabled = false;
            Log("开始生成...");

            // The continuation runs on the captured UI context, so it may touch controls and call
            // Log directly. On a fault it logs the innermost exception's message, falling back to
            // a fixed text.
            Task.Run(() => Builder.BuildAll(cfg, tpl, saveDir))
                .ContinueWith(t =>
                {
                    RunBtn.IsEnabled = true;
                    if (t.IsFaulted)
                    {
                        Log("出错：" + (t.Exception?.GetBaseException()?.Message ?? "未知"));
                        return;
                    }
                    foreach (var f in t.Result) Log("已生成 " + f);
                    Log("完成，共 " + t.Result.Count + " 个。");
                    // Cleared only after success, so a failed run keeps the config for another
                    // try.
                    CfgBox.Text = "";
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Messages waiting for the timer; they are written in the order they were logged.
        /// </summary>
        private readonly Queue<string> _q = new Queue<string>();
        /// <summary>
        /// Each tick writes one message, so ten queued messages take about 800 ms to show. A tick
        /// that finds the queue empty stops the timer, and the next call starts it again.
        /// </summary>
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
