/*
 * Extracts data from a chosen folder by running FenrongJob on a background task and shows each
 * produced V19Row in a grid as it arrives. One button both starts a run and cancels it, with _cts
 * non-null exactly while a run is active. Each row is added to _live, and FillTable turns the
 * whole list into a DataTable through V19Report.BuildTable. The table is rebuilt when its column
 * count changes and is otherwise only extended. Column widths and the bottom jump buttons both go
 * through TableLayoutController.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CellTool.Engine.Fenrong;
using WinForms = System.Windows.Forms;

namespace CellTool.Controls
{
    public partial class ExtractPage : UserControl
    {
        /// <summary>
        /// IsRunning and the stop branch of Run_Click depend on this; the continuation sets it back
        /// to null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds every row received in the current run and is cleared when a new run starts.
        /// </summary>
        private readonly List<V19Row> _live = new List<V19Row>();
        private TableInteraction _tableInteraction;
        private TableLayoutController _tableLayout;
        private int _totalFiles;

        public ExtractPage()
        {
            InitializeComponent();
            _tableInteraction = new TableInteraction(DataGrid1);
            _tableLayout = new TableLayoutController(DataGrid1, "fenrong", ColumnOptions, null);
        }

        public bool IsRunning => _cts != null;

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new WinForms.FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                    FolderBox.Text = dlg.SelectedPath;
            }
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // A click during a run requests cancellation instead of starting another run; the
            // continuation then restores the button.
            if (_cts != null) { _cts.Cancel(); return; }

            var folder = FolderBox.Text.Trim();
            if (folder.Length == 0) { Append("请选择数据文件夹。"); return; }
            if (!Directory.Exists(folder)) { Append("文件夹不存在：" + folder); return; }

            LogBox.Clear();
            _live.Clear();
            // Setting ItemsSource to null makes the first FillTable call build a fresh DataTable.
            DataGrid1.ItemsSource = null;
            _totalFiles = 0;
            // The local copy keeps the lambdas on this run's token even after _cts is reset.
            var cts = new CancellationTokenSource();
            _cts = cts;
            RunBtn.Content = "停止";
            Append("开始提取 …");

            // Dispatcher.Invoke is synchronous, so the worker waits while each message or row is
            // handled on the UI thread and rows reach _live in order. Passing the token to
            // Task.Run also cancels the task if it has not started yet.
            System.Threading.Tasks.Task.Run(() => FenrongJob.Run(folder,
                    msg => Dispatcher.Invoke(() => Append(msg)),
                    (dir, row, done, total) => Dispatcher.Invoke(() =>
                    {
                        _totalFiles = total;
                        _live.Add(row);
                        FillTable();
                        StatusText.Text = done + " / " + total;
                    }),
                    cts.Token), cts.Token)
                .ContinueWith(t =>
                {
                    // Runs on the UI thread and clears the run state before the outcome is
                    // checked, so every branch ends the run.
                    _cts = null;
                    RunBtn.Content = "提取";
                    if (t.IsCanceled) { Append("已停止。"); StatusText.Text = "已停止"; return; }
                    if (t.IsFaulted)
                    {
                        Append("出错：" + (t.Exception == null ? "未知错误" : t.Exception.GetBaseException().Message));
                        StatusText.Text = "出错"; return;
                    }
                    var o = t.Result;
                    StatusText.Text = "成功 " + o.Ok + " 个，失败 " + o.Bad + " 个";
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        // 把当前结果填进表格
        private void FillTable()
        {
            // Rebuilt from all rows each time, so Head reflects every row received so far.
            var tbl = V19Report.BuildTable(_live);
            var dv = DataGrid1.ItemsSource as DataView;
            // With no view yet, or a different number of columns, the whole DataTable is replaced.
            if (dv == null || dv.Table.Columns.Count != tbl.Head.Length)
            {
                var dt = new DataTable();
                for (int i = 0; i < tbl.Head.Length; i++)
                {
                    var name = tbl.Head[i];
                    // DataTable needs unique names: headers A, A, A become A, A#2, A#3.
                    int dup = 2;
                    while (dt.Columns.Contains(name)) name = tbl.Head[i] + "#" + (dup++);
                    dt.Columns.Add(name, typeof(string));
                }
                foreach (var row in tbl.Rows) dt.Rows.Add(row);
                DataGrid1.ItemsSource = dt.DefaultView;
                AutoFitColumns(dt);
                return;
            }

            // Otherwise only rows past the current count are added, and widths are refit once
            // after the last one. With 5 rows shown and 6 built, row index 5 is added, then
            // columns are refit.
            while (dv.Table.Rows.Count < tbl.Rows.Count)
            {
                dv.Table.Rows.Add(tbl.Rows[dv.Table.Rows.Count]);
                if (dv.Table.Rows.Count == tbl.Rows.Count)
                    AutoFitColumns(dv.Table);
            }
        }

        // 表头和前 200 行内容参与测宽。
        // 不用 Max(current,*) 写回：否则每次自动调整只会越来越宽。
        private void AutoFitColumns(DataTable dt)
        {
            // Width is the header plus 34, raised by any cell plus 18. A 40-wide header gives 74;
            // a 70-wide cell gives 88, which wins.
            if (dt == null) return;
            var probe = new TextBlock
            {
                FontFamily = DataGrid1.FontFamily,
                FontSize = DataGrid1.FontSize
            };
            int rows = Math.Min(dt.Rows.Count, 200);
            // Only columns present in both the grid and the table are fitted.
            int cols = Math.Min(DataGrid1.Columns.Count, dt.Columns.Count);
            for (int c = 0; c < cols; c++)
            {
                double w = MeasureWidth(probe, dt.Columns[c].ColumnName) + 34;
                for (int r = 0; r < rows; r++)
                {
                    double cw = MeasureWidth(probe, dt.Rows[r][c] as string) + 18;
                    if (cw > w) w = cw;
                }
                _tableLayout.ApplyAutoWidth(DataGrid1.Columns[c], w);
            }
        }

        private static double MeasureWidth(TextBlock probe, string text)
        {
            // A null cell measures as empty, so it still counts as 18.
            probe.Text = text ?? "";
            // Measuring with infinite space gives the text's natural single-line width.
            probe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Width;
        }

        // 底部分组索引：点对应的按钮，跳到对应的列
        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            if (b == null) return;
            // Tag takes precedence; Content is used when Tag is not a string.
            var key = (b.Tag as string) ?? (b.Content as string);
            if (string.IsNullOrEmpty(key)) return;
            JumpTo(key);
        }

        private void JumpTo(string key)
        {
            _tableLayout.JumpTo(key);
        }

        // 所有文本列：水平居中 + 垂直居中
        private void DataGrid1_AutoGenerating(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Only text columns get the centring style, and each gets its own Style instance.
            if (e.Column is DataGridTextColumn tc)
            {
                var s = new Style(typeof(TextBlock));
                s.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                s.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
                tc.ElementStyle = s;
            }
        }

        private void Append(string msg)
        {
            // Writes at once and touches LogBox, so it must run on the UI thread, as the
            // Dispatcher.Invoke callers ensure.
            LogBox.AppendText(msg + Environment.NewLine);
            LogBox.ScrollToEnd();
        }
    }
}
