/*
 * Lets the user pick a folder and renames its files through BbuRename.Run on a background task.
 * Each progress message goes into the log box, and the run button is turned back on when the task
 * ends, whether it succeeded or failed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CellTool.Engine.Bbu;

namespace CellTool.Controls
{
    /// <summary>「重命名」：文件名前加上表里的通道号。</summary>
    public partial class RenamePage : UserControl
    {
        public RenamePage()
        {
            InitializeComponent();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) FolderBox.Text = dlg.SelectedPath;
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // An empty or missing folder is reported in the log and nothing starts, so
            // BbuRename.Run only ever receives an existing directory.
            string folder = FolderBox.Text.Trim();
            if (folder.Length == 0) { Append("请选择数据文件夹。"); return; }
            if (!System.IO.Directory.Exists(folder)) { Append("文件夹不存在：" + folder); return; }

            // The button stays disabled until the continuation runs, so a second run cannot start
            // on the same folder while one is still renaming.
            RunBtn.IsEnabled = false;
            Append("开始重命名 …");
            // Messages are raised on the worker thread, so each one is marshalled to the UI thread
            // with Dispatcher.Invoke before it touches the log box.
            Task.Run(() => BbuRename.Run(folder, msg => Dispatcher.Invoke(() => Append(msg))))
                .ContinueWith(t =>
                {
                    // The continuation runs on the UI synchronization context captured here, so it
                    // may touch the button and the log; t.Result is read only when the task did
                    // not fault.
                    RunBtn.IsEnabled = true;
                    if (t.IsFaulted) Append("出错：" + (t.Exception == null ? "未知错误" : t.Exception.GetBaseException().Message));
                    else Append("完成，共重命名 " + t.Result + " 个文件。");
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Append(string msg) { LogBox.AppendText(msg + Environment.NewLine); LogBox.ScrollToEnd(); }
    }
}
