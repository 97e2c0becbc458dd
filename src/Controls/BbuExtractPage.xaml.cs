/*
 * Extracts rows from a chosen folder with BbuJob.Run on a background task, streaming each row to
 * the UI as it is produced and showing all rows in a DataGrid. The same button starts a run and,
 * while _cts is set, cancels it. Each row callback adds the row to _live and calls FillTable.
 * FillTable rebuilds the table from all rows each time and replaces the grid source only when the
 * column count changes; otherwise it just appends new rows. Column widths are fitted to measured
 * text, and chip buttons jump to columns through TableLayoutController.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CellTool.Engine.Bbu;
using WpfTextAlign = System.Windows.TextAlignment;
using WpfVAlign = System.Windows.VerticalAlignment;

namespace CellTool.Controls
{
    public partial class BbuExtractPage : UserControl
    {
        /// <summary>
        /// Every row received in the current run, in arrival order; it is changed only on the UI
        /// thread through Dispatcher.Invoke, and FillTable rebuilds the table from it.
        /// </summary>
        private readonly List<BbuRow> _live = new();
        /// <summary>
        /// A fresh instance for each run, shared by the job and by BbuTable.Build.
        /// </summary>
        private BbuOptions _opt = new BbuOptions();
        /// <summary>
        /// Non-null exactly while a run is active; this drives IsRunning and the start/stop toggle.
        /// </summary>
        private CancellationTokenSource? _cts;
        public bool IsRunning => _cts != null;
        private TableInteraction? _tableInteraction;
        private TableLayoutController? _tableLayout;

        public BbuExtractPage()
        {
            InitializeComponent();
            // The helpers need DataGrid1, which exists only after InitializeComponent.
            _tableInteraction = new TableInteraction(DataGrid1);
            _tableLayout = new TableLayoutController(DataGrid1, "bbu", ColumnOptions, null);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) FolderBox.Text = dlg.SelectedPath;
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            // A click during a run only signals cancellation; the continuation resets the button
            // and state.
            if (_cts != null) { _cts.Cancel(); return; }                                // 运行中再次点击 = 停止
            string folder = FolderBox.Text.Trim();
            if (folder.Length == 0) { Append("请选择数据文件夹。"); return; }
            if (!System.IO.Directory.Exists(folder)) { Append("文件夹不存在：" + folder); return; }

            _opt = new BbuOptions();
            // Log, grid and collected rows are cleared so a run never mixes with earlier results.
            LogBox.Clear(); DataGrid1.ItemsSource = null; _live.Clear();
            // The local copy is what the task captures, so the lambda keeps this run's token after
            // _cts is set back to null.
            var cts = new CancellationTokenSource(); _cts = cts;
            RunBtn.Content = "停止";
            Append("开始提取 …");

            // The token goes both to the job and to Task.Run; if cancellation comes before the
            // task starts, the job never runs. The row callback blocks the worker until the row is
            // shown.
            Task.Run(() => BbuJob.Run(folder, _opt,
                    msg => Dispatcher.Invoke(() => Append(msg)),
                    (dir, row, done, total) => Dispatcher.Invoke(() => { _live.Add(row); FillTable(); StatusText.Text = $"{done} / {total}"; }),
                    cts.Token), cts.Token)
                .ContinueWith(t =>
                {
                    // Reset before any outcome check, so the button returns to "提取" on every path.
                    _cts = null; RunBtn.Content = "提取";
                    // IsCanceled is true only when the job ends by throwing
                    // OperationCanceledException for this token; a job that returns normally after
                    // a stop reports its counts instead.
                    if (t.IsCanceled) { Append("已停止。"); StatusText.Text = "已停止"; return; }
                    if (t.IsFaulted) { Append("出错：" + (t.Exception == null ? "未知错误" : t.Exception.GetBaseException().Message)); StatusText.Text = "出错"; return; }
                    var r = t.Result;
                    StatusText.Text = $"成功 {r.Ok} 个，失败 {r.Bad} 个";
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void FillTable()
        {
            var data = BbuTable.Build(_live, _opt);
            // DataGrid 要求列名唯一 → 表头重名时追加「#序号」。
            DataView? existing = DataGrid1.ItemsSource as DataView;
            // Only the column count is compared; a header change that keeps the count does not
            // trigger a rebuild.
            if (existing == null || existing.Table.Columns.Count != data.Head.Length)
            {
                var dt = new DataTable();
                for (int i = 0; i < data.Head.Length; i++)
                {
                    string name = data.Head[i];
                    // k restarts for each header: headers V, V, V become V, V#2, V#3, and if V#2
                    // already exists, the loop moves on to V#3.
                    int k = 2;
                    while (dt.Columns.Contains(name)) name = data.Head[i] + "#" + k++;
                    dt.Columns.Add(name, typeof(string));
                }
                foreach (var row in data.Rows) dt.Rows.Add(row);
                // Widths are fitted only on this rebuild and once after the last appended row, not
                // on every row.
                DataGrid1.ItemsSource = dt.DefaultView; AutoFitColumns(dt);
                return;
            }
            // 列结构不变：只追加新行。
            while (existing.Table.Rows.Count < data.Rows.Count)
            {
                existing.Table.Rows.Add(data.Rows[existing.Table.Rows.Count]);
                if (existing.Table.Rows.Count == data.Rows.Count) AutoFitColumns(existing.Table);
            }
        }

        // 按表头 + 实际内容自动调整列宽。
        private void AutoFitColumns(DataTable dt)
        {
            if (dt == null) return;
            var probe = new TextBlock { FontFamily = DataGrid1.FontFamily, FontSize = DataGrid1.FontSize };
            // Only the first 200 rows are measured, which caps the cost on large tables; cols
            // guards against the grid having fewer generated columns than the table.
            int rows = Math.Min(dt.Rows.Count, 200);
            int cols = Math.Min(DataGrid1.Columns.Count, dt.Columns.Count);
            for (int c = 0; c < cols; c++)
            {
                // Headers get 34 units of slack and cells 18, and the widest of all is applied.
                double w = MeasureWidth(probe, dt.Columns[c].ColumnName) + 34;              // 表头 + 排序箭头余量
                for (int r = 0; r < rows; r++)
                {
                    // A non-string cell becomes null through 'as', and it is measured as empty.
                    double cw = MeasureWidth(probe, dt.Rows[r][c] as string) + 18;
                    if (cw > w) w = cw;
                }
                _tableLayout?.ApplyAutoWidth(DataGrid1.Columns[c], w);
            }
        }

        private static double MeasureWidth(TextBlock probe, string? text)
        {
            // A single TextBlock is reused for every measurement; measuring with infinite space
            // gives the text's unconstrained single-line width.
            probe.Text = text ?? "";
            probe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Width;
        }

        // 质量芯片：跳到对应列
        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b)) return;
            // The Tag is preferred as the key, and the button's text content is used when no
            // string Tag is set.
            string? key = b.Tag as string ?? b.Content as string;
            if (string.IsNullOrEmpty(key)) return;
            JumpTo(key);
        }

        private void JumpTo(string key)
        {
            _tableLayout?.JumpTo(key);
        }

        private void DataGrid1_AutoGenerating(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.Column is DataGridTextColumn tc)
            {
                var st = new Style(typeof(TextBlock));
                st.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, WpfTextAlign.Center));
                st.Setters.Add(new Setter(VerticalAlignmentProperty, WpfVAlign.Center));
                tc.ElementStyle = st;
            }
        }

        /// <summary>
        /// Writes immediately with no queue, so it must be called on the UI thread; the calls here
        /// come from the click handler, Dispatcher.Invoke or the UI-context continuation.
        /// </summary>
        private void Append(string msg) { LogBox.AppendText(msg + Environment.NewLine); LogBox.ScrollToEnd(); }
    }
}
