/*
 * Hosts the borderless main window. It maps sidebar buttons to page controls and clips the shell
 * to rounded corners. It resizes through native hit-test messages and runs an update check,
 * download and installer hand-off through UpdateService. It also persists window geometry and
 * sidebar and group state as key=value lines. The constructor loads saved state before restoring
 * geometry, reading the sidebar flag and restoring groups, because all three read _state. The
 * update handlers share _updateCheckCts, _updateDownloading and _updateInstallStarted so a check,
 * a download and an installer launch never overlap. Moves and resizes are debounced through one
 * timer before SaveState writes the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CellTool.Controls;
using CellTool.Updates;

namespace CellTool;

/// <summary>
/// 主窗口：无边框外壳 + 可折叠侧栏导航 + 内容卡片 + 自动更新卡片。
/// 窗口位置/尺寸、侧栏与分组展开状态保存在 %AppData%\CellTool\ui-bbu.txt。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Sending this message with one of the HT codes below as wParam makes the system behave as if
    /// the left button went down on that part of the frame, so the OS performs the resize itself.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    private const int HTCAPTION = 2;

    /// <summary>
    /// The slug is passed to UpdateService and also returned by ModuleKey, so it names the state
    /// file as well.
    /// </summary>
    private const string UpdateModuleSlug = "bbu";
    private const string UpdateCurrentVersion = "2.2.1.5";

    /// <summary>
    /// RestoreGeometry discards any saved size below these minimums; SideW and SideWCollapsed are
    /// the two widths of the sidebar column.
    /// </summary>
    private const double MinW = 960;
    private const double MinH = 600;
    private const double SideW = 200;
    private const double SideWCollapsed = 56;

    /// <summary>
    /// Non-null only while a check is running, so it doubles as the in-progress guard for
    /// CheckForUpdateAsync and UpdateCheck_Click.
    /// </summary>
    private CancellationTokenSource? _updateCheckCts;
    /// <summary>
    /// Holds a manifest only when it is newer than the running version; null means no update is
    /// known.
    /// </summary>
    private UpdateManifest? _availableUpdate;
    /// <summary>
    /// Set by a check that finds a verified cached installer or by a finished download; cleared
    /// when the cached file no longer matches the manifest.
    /// </summary>
    private string? _verifiedInstallerPath;
    private bool _updateInstallStarted;
    private bool _updateDownloading;

    private DispatcherTimer? _saveTimer;
    private bool _sideCollapsed;

    /// <summary>
    /// Buttons without a page entry leave PageHost empty when selected; _bars maps each button to
    /// its accent strip.
    /// </summary>
    private readonly Dictionary<Button, UserControl> _pages = new();
    private readonly Dictionary<Button, Border> _bars = new();
    private readonly UpdateService _updateService = new UpdateService(UpdateModuleSlug, UpdateCurrentVersion);
    /// <summary>
    /// In-memory copy of the state file; keys include left, top, width, height, sidebar and grp.*
    /// with string values.
    /// </summary>
    private readonly Dictionary<string, string> _state = new();

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);

    public MainWindow()
    {
        InitializeComponent();
        // Must run before RestoreGeometry and Flag below, which both read _state.
        LoadState();
        RestoreGeometry();
        Shell.SizeChanged += (_, _) => ApplyShellClip();
        Loaded += (_, _) =>
        {
            // Runs on Loaded, once the window has real dimensions; the automatic check passes
            // false so the card appears only for a newer version that is not ignored.
            EnsureOnScreen();
            ApplyShellClip();
            UpdateCheckBtn.Visibility = Visibility.Visible;
            _ = CheckForUpdateAsync(false);
        };
        // Cancelling makes a pending check return early instead of updating a window that is
        // closing.
        Closing += (_, _) => _updateCheckCts?.Cancel();
        StateChanged += (_, _) =>
        {
            // Maximizing is reverted at once, so the window is only ever normal or minimized; the
            // clip is then rebuilt for the new size.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            ApplyShellClip();
        };
        // Moves and resizes only schedule a debounced save, while the Closing handler below writes
        // immediately.
        SizeChanged += (_, _) => ScheduleSave();
        LocationChanged += (_, _) => ScheduleSave();
        Closing += (_, _) => SaveState();

        _sideCollapsed = Flag("sidebar", false);
        ApplySidebar();
        Shell.CornerRadius = new CornerRadius(16);
        LogoImg.Source = Logo.Image();

        _pages[NavHome] = new HomePage();
        // The load and fenrong groups are hidden, so RestoreGroups acts only on the bbu group.
        GrpLoad.Visibility = Visibility.Collapsed;
        LoadBody.Visibility = Visibility.Collapsed;
        GrpFenrong.Visibility = Visibility.Collapsed;
        FenrongBody.Visibility = Visibility.Collapsed;
        _pages[NavRename] = new RenamePage();
        _pages[NavBuild] = new BuildPage();
        _pages[NavBbuExtract] = new BbuExtractPage();

        // Analyze, Split, Batch, Summary and Extract get accent bars but no page entry, so
        // selecting them shows an empty host.
        _bars[NavHome] = BarHome;
        _bars[NavAnalyze] = BarAnalyze;
        _bars[NavSplit] = BarSplit;
        _bars[NavBatch] = BarBatch;
        _bars[NavSummary] = BarSummary;
        _bars[NavRename] = BarRename;
        _bars[NavBuild] = BarBuild;
        _bars[NavBbuExtract] = BarBbuExtract;
        _bars[NavExtract] = BarExtract;

        RestoreGroups();
        SelectNav(NavHome);
    }

    // 四边/四角热区：交给系统做原生拖拽缩放
    private void Resize_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Any sender other than the eight zones leaves hit at 0, so no message is sent and the
        // event stays unhandled.
        int hit = 0;
        if (sender == HzLeft) hit = HTLEFT;
        else if (sender == HzRight) hit = HTRIGHT;
        else if (sender == HzTop) hit = HTTOP;
        else if (sender == HzBottom) hit = HTBOTTOM;
        else if (sender == HzTL) hit = HTTOPLEFT;
        else if (sender == HzTR) hit = HTTOPRIGHT;
        else if (sender == HzBL) hit = HTBOTTOMLEFT;
        else if (sender == HzBR) hit = HTBOTTOMRIGHT;

        if (hit != 0 && e.LeftButton == MouseButtonState.Pressed)
        {
            // Without an HwndSource there is no handle to send to, but the press is still marked
            // handled.
            if (PresentationSource.FromVisual(this) is HwndSource source)
                SendMessage(source.Handle, WM_NCLBUTTONDOWN, hit, IntPtr.Zero);
            e.Handled = true;
        }
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn) SelectNav(btn);
    }

    private void Grp_Click(object sender, RoutedEventArgs e)
    {
        StackPanel body;
        TextBlock arrow;
        string key;
        // Any sender that is neither GrpLoad nor GrpBbu falls through to the fenrong group.
        if (sender == GrpLoad) { body = LoadBody; arrow = ArwLoad; key = "grp.load"; }
        else if (sender == GrpBbu) { body = BbuBody; arrow = ArwBbu; key = "grp.bbu"; }
        else { body = FenrongBody; arrow = ArwFenrong; key = "grp.fenrong"; }

        // The visibility is toggled and then saved immediately rather than through the debounce
        // timer.
        bool show = body.Visibility != Visibility.Visible;
        SetGroup(key, body, arrow, show);
        SaveState();
    }

    private void SelectNav(Button sel)
    {
        LogoLayer.Visibility = sel == NavHome ? Visibility.Visible : Visibility.Collapsed;
        var accent = (Brush)FindResource("BrushAccent");
        var selected = (Brush)FindResource("BrushSelected");
        var none = Brushes.Transparent;

        // Every button is repainted on each selection. The selected one gets the accent
        // foreground, the selected brush on its parent panel and an accent bar. The rest revert to
        // dark grey and transparent.
        foreach (var btn in new[] { NavHome, NavAnalyze, NavSplit, NavBatch, NavSummary, NavRename, NavBuild, NavBbuExtract, NavExtract })
        {
            bool isSel = btn == sel;
            if (btn.Parent is Panel panel) panel.Background = isSel ? selected : none;
            btn.Foreground = isSel ? accent : new SolidColorBrush(Color.FromRgb(51, 51, 51));
            if (_bars.ContainsKey(btn)) _bars[btn].Background = isSel ? accent : none;
        }

        PageHost.Content = _pages.ContainsKey(sel) ? _pages[sel] : null;
        // A disabled vertical scroll bar limits these two pages to the viewport height, leaving
        // any scrolling to the pages themselves.
        ContentScroll.VerticalScrollBarVisibility = sel == NavExtract || sel == NavBbuExtract
            ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
    }

    // 外壳圆角裁剪（无边框透明窗口）
    private void ApplyShellClip()
    {
        if (Shell == null) return;
        double w = Shell.ActualWidth;
        double h = Shell.ActualHeight;
        // Before layout the size is zero, so nothing is built; the Shell.SizeChanged handler calls
        // this again once a size exists.
        if (w <= 0 || h <= 0) return;

        SidePanel.Margin = new Thickness(0, 14, 0, 14);
        ContentCard.Margin = new Thickness(0, 26, 10, 10);
        ContentCard.CornerRadius = new CornerRadius(18);

        // The figure starts at (r,0) and runs clockwise with four quarter arcs. For a 1000×600
        // shell the straight edges span 16–984 horizontally and 16–584 vertically. The radius
        // matches the 16 set on Shell.CornerRadius.
        double r = 16;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(r, 0), true, true);
            ctx.LineTo(new Point(w - r, 0), true, false);
            ctx.ArcTo(new Point(w, r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(w, h - r), true, false);
            ctx.ArcTo(new Point(w - r, h), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(r, h), true, false);
            ctx.ArcTo(new Point(0, h - r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(0, r), true, false);
            ctx.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        // Freezing makes the geometry immutable, so WPF can render it without change tracking.
        geo.Freeze();
        Shell.Clip = geo;
    }

    private void DragBar_Down(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so only a left-button press starts the
        // drag.
        if (e.LeftButton == MouseButtonState.Pressed && e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ====================================================================
    // 自动更新
    // ====================================================================

    private async Task CheckForUpdateAsync(bool manual)
    {
        // Only one check runs at a time, and none starts while the installer downloads or once its
        // launch has begun. The field is cleared in the finally block.
        if (_updateCheckCts != null || _updateInstallStarted || _updateDownloading) return;

        // The 35-second timeout covers both the manifest fetch and the cached-installer lookup.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        _updateCheckCts = cts;
        if (manual)
        {
            UpdateCard.Visibility = Visibility.Visible;
            UpdateVersionText.Text = "正在检查更新…";
            UpdateNotesText.Text = string.Empty;
            UpdateStatusText.Text = string.Empty;
            UpdateDownloadBtn.Visibility = Visibility.Collapsed;
            UpdateIgnoreBtn.Visibility = Visibility.Collapsed;
            UpdateExitBtn.Visibility = Visibility.Collapsed;
        }

        try
        {
            var manifest = await _updateService.CheckAsync(cts.Token);
            // After each await, a timed-out or cancelled token, or an unloaded window, leaves the
            // UI untouched.
            if (cts.IsCancellationRequested || !IsLoaded) return;

            _availableUpdate = manifest;
            // Version compares component by component. A manifest no newer than the running
            // version clears _availableUpdate, and only a manual check reports up to date.
            if (manifest.ParsedVersion <= new Version(UpdateCurrentVersion))
            {
                _availableUpdate = null;
                if (manual)
                {
                    UpdateCard.Visibility = Visibility.Visible;
                    UpdateVersionText.Text = "已是最新版";
                    UpdateNotesText.Text = string.Empty;
                    UpdateStatusText.Text = "当前版本 " + UpdateCurrentVersion;
                    UpdateDownloadBtn.Visibility = Visibility.Collapsed;
                    UpdateIgnoreBtn.Visibility = Visibility.Collapsed;
                    UpdateExitBtn.Visibility = Visibility.Collapsed;
                }
                return;
            }

            UpdateVersionText.Text = "版本 " + manifest.VersionText;
            UpdateNotesText.Text = FormatNotes(manifest.Notes);
            // When the service finds a matching downloaded installer, the card hides Download and
            // shows the install button instead.
            _verifiedInstallerPath = await _updateService.FindDownloadedInstallerAsync(manifest, cts.Token);
            if (cts.IsCancellationRequested || !IsLoaded) return;

            UpdateStatusText.Text = _verifiedInstallerPath == null ? "" : "已下载版本 " + manifest.VersionText + "，校验通过，可直接安装。";
            UpdateProgress.Visibility = Visibility.Collapsed;
            bool ready = _verifiedInstallerPath != null;
            UpdateDownloadBtn.Content = "下载更新";
            UpdateDownloadBtn.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            UpdateDownloadBtn.IsEnabled = true;
            UpdateIgnoreBtn.Visibility = Visibility.Visible;
            UpdateExitBtn.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
            UpdateExitBtn.IsEnabled = true;

            // The card contents are filled even for an ignored version, so only an automatic check
            // stays hidden. A manual check always shows the card.
            if (!manual && _updateService.IsIgnored(manifest.VersionText)) return;
            UpdateCard.Visibility = Visibility.Visible;
        }
        catch
        {
            // Failures during automatic checks are silent. A manual check relabels Download as
            // retry, and its click rechecks only if no update is known.
            if (manual && IsLoaded)
            {
                UpdateCard.Visibility = Visibility.Visible;
                UpdateVersionText.Text = "暂时无法检查更新";
                UpdateNotesText.Text = string.Empty;
                UpdateStatusText.Text = "请检查网络后重试。";
                UpdateDownloadBtn.Content = "重试";
                UpdateDownloadBtn.Visibility = Visibility.Visible;
                UpdateDownloadBtn.IsEnabled = true;
                UpdateIgnoreBtn.Visibility = Visibility.Collapsed;
                UpdateExitBtn.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            // The field is cleared only if it still refers to this call's source.
            if (_updateCheckCts == cts) _updateCheckCts = null;
            cts.Dispose();
        }
    }

    private async void UpdateCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_updateCheckCts != null) return;
        // Placeholder text is shown only when no update is known; otherwise the existing details
        // stay visible during the recheck.
        if (_availableUpdate == null)
        {
            UpdateCard.Visibility = Visibility.Visible;
            UpdateVersionText.Text = "正在检查更新…";
            UpdateNotesText.Text = string.Empty;
            UpdateStatusText.Text = string.Empty;
        }
        await CheckForUpdateAsync(true);
    }

    private async void UpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_updateInstallStarted) return;
        // With no known update, the button acts as a retry of the check.
        if (_availableUpdate == null)
        {
            await CheckForUpdateAsync(true);
            return;
        }

        // This flag keeps new checks from starting until the finally block resets it.
        _updateDownloading = true;
        UpdateDownloadBtn.IsEnabled = false;
        UpdateIgnoreBtn.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.IsIndeterminate = true;
        UpdateProgress.Value = 0;
        UpdateStatusText.Text = "正在下载…";

        try
        {
            // Progress created on the UI thread posts reports back to it. Reports without a total
            // leave the bar indeterminate. 5242880 of 20971520 bytes gives 25 and "5.0 / 20.0 MB".
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                if (p.TotalBytes > 0)
                {
                    UpdateProgress.IsIndeterminate = false;
                    UpdateProgress.Value = Math.Min(100, p.BytesReceived * 100.0 / p.TotalBytes);
                    UpdateStatusText.Text = string.Format(CultureInfo.InvariantCulture, "正在下载 {0:0.0} / {1:0.0} MB",
                        p.BytesReceived / 1048576.0, p.TotalBytes / 1048576.0);
                }
            });
            // No token is passed, so neither the check timeout nor closing the window stops the
            // download.
            _verifiedInstallerPath = await _updateService.DownloadAndVerifyAsync(_availableUpdate, progress, CancellationToken.None);
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = 100;
            UpdateStatusText.Text = "下载完成，文件校验通过。";
            UpdateDownloadBtn.Visibility = Visibility.Collapsed;
            UpdateIgnoreBtn.Visibility = Visibility.Collapsed;
            UpdateExitBtn.Visibility = Visibility.Visible;
            UpdateExitBtn.IsEnabled = true;
        }
        catch
        {
            // On failure the Download button stays visible with a retry label, and Ignore is
            // re-enabled.
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateStatusText.Text = "下载或校验失败，请重试。";
            UpdateDownloadBtn.Content = "重试";
            UpdateDownloadBtn.IsEnabled = true;
            UpdateIgnoreBtn.IsEnabled = true;
        }
        finally { _updateDownloading = false; }
    }

    private void UpdateIgnore_Click(object sender, RoutedEventArgs e)
    {
        // Recording the version with the service makes later automatic checks keep the card hidden
        // for it.
        if (_availableUpdate != null) _updateService.Ignore(_availableUpdate.VersionText);
        UpdateCard.Visibility = Visibility.Collapsed;
    }

    private void UpdateDismiss_Click(object sender, RoutedEventArgs e)
    {
        // Behaves like Ignore: the version is recorded and the card hidden.
        if (_availableUpdate != null) _updateService.Ignore(_availableUpdate.VersionText);
        UpdateCard.Visibility = Visibility.Collapsed;
    }

    private async void UpdateExit_Click(object sender, RoutedEventArgs e)
    {
        // Needs a verified installer path and no launch already under way.
        if (string.IsNullOrEmpty(_verifiedInstallerPath) || _updateInstallStarted) return;
        // An update is refused while the BbuExtractPage task runs, because installing ends this
        // process.
        if (IsBusy())
        {
            UpdateStatusText.Text = "任务仍在运行，请完成或停止后再更新。";
            return;
        }

        // The flag is set before the await so repeated clicks and new checks are blocked during
        // validation.
        _updateInstallStarted = true;
        try
        {
            // The installer is rechecked against the manifest just before launch. A missing
            // manifest or a mismatch drops the path and offers a fresh download.
            bool stale = _availableUpdate == null;
            if (!stale)
                stale = !await UpdateInstallerCache.MatchesAsync(_verifiedInstallerPath, _availableUpdate!, CancellationToken.None);
            if (stale)
            {
                _updateInstallStarted = false;
                _verifiedInstallerPath = null;
                UpdateStatusText.Text = "安装包已失效，请重新下载。";
                UpdateDownloadBtn.Content = "重新下载";
                UpdateDownloadBtn.Visibility = Visibility.Visible;
                UpdateDownloadBtn.IsEnabled = true;
                UpdateExitBtn.Visibility = Visibility.Collapsed;
                return;
            }

            // Trailing separators are trimmed from the directory passed as /D=; the current
            // process id is passed too.
            string installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string args = "/UPDATEPID=" + Process.GetCurrentProcess().Id + " /D=" + installDir;
            // The runas verb with shell execute requests elevation; declining the prompt raises
            // the Win32Exception caught below.
            var installer = Process.Start(new ProcessStartInfo
            {
                FileName = _verifiedInstallerPath,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetTempPath()
            });
            if (installer == null)
            {
                _updateInstallStarted = false;
                UpdateStatusText.Text = "无法启动安装程序，软件仍保持运行。";
                return;
            }

            _updateInstallStarted = true;
            UpdateStatusText.Text = "正在启动安装程序…";
            // WatchInstaller decides whether this process exits or reports a failed start.
            WatchInstaller(installer);
        }
        catch (Win32Exception)
        {
            _updateInstallStarted = false;
            UpdateStatusText.Text = "系统权限确认已取消，软件仍保持运行。";
        }
        catch
        {
            _updateInstallStarted = false;
            UpdateStatusText.Text = "无法启动安装程序，软件仍保持运行。";
        }
    }

    /// <summary>
    /// Only the BbuExtractPage running state counts as busy.
    /// </summary>
    private bool IsBusy()
    {
        var page = _pages.TryGetValue(NavBbuExtract, out var ctl) ? ctl as BbuExtractPage : null;
        return page != null && page.IsRunning;
    }

    // 更新说明：最多 3 行、每行最多 60 字
    private static string FormatNotes(string notes)
    {
        // Leading bullets are stripped and a uniform one added, with at most three lines. "- Fix
        // A\r\n\r\n* Add B" becomes "· Fix A\n· Add B". A 70-character line keeps 60 characters
        // plus an ellipsis.
        if (string.IsNullOrWhiteSpace(notes)) return string.Empty;
        var lines = notes.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim().TrimStart('·', '-', '*', ' ').Trim())
            .Where(line => line.Length > 0)
            .Take(3)
            .Select(line => "· " + (line.Length > 60 ? line.Substring(0, 60) + "…" : line));
        return string.Join("\n", lines);
    }

    // 安装程序 4 秒内仍在运行即视为已接手，退出本程序；否则提示手动运行
    private async void WatchInstaller(Process installer)
    {
        bool stillRunning;
        try
        {
            // WaitForExit runs on the thread pool so the UI stays responsive. A true result means
            // the installer ended within 4 seconds.
            stillRunning = await Task.Run(() => !installer.WaitForExit(4000));
        }
        catch
        {
            // If waiting fails, the installer is assumed to be running and the app shuts down.
            stillRunning = true;
        }

        if (stillRunning)
        {
            ShutdownForUpdate();
            return;
        }

        // Stays -1 when the exit code cannot be read.
        int exitCode = -1;
        try
        {
            if (installer.HasExited) exitCode = installer.ExitCode;
        }
        catch { }

        _updateInstallStarted = false;
        // The full installer path is shown so the user can run it by hand.
        UpdateStatusText.Text = "安装程序未能启动（退出码 " + exitCode + "），可能被安全软件拦截。请手动运行：" + _verifiedInstallerPath;
    }

    private async void ShutdownForUpdate()
    {
        // Awaiting an empty dispatcher operation lets work already queued on the UI thread run
        // before shutdown.
        await Dispatcher.InvokeAsync(() => { });
        Application.Current.Shutdown();
    }

    // ====================================================================
    // 界面状态持久化
    // ====================================================================

    private static string ModuleKey() => UpdateModuleSlug;

    private static string StatePath() =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CellTool"), "ui-" + ModuleKey() + ".txt");

    private void LoadState()
    {
        try
        {
            string path = StatePath();
            if (!File.Exists(path)) return;
            // Each line splits at its first '=' and both sides are trimmed. Lines with no '=', or
            // with '=' first, are skipped. Later duplicates overwrite earlier ones, and read
            // errors leave the defaults.
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) _state[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        catch { }
    }

    private void SaveState()
    {
        try
        {
            // Geometry is recorded only in the normal state; otherwise the previously loaded
            // values are rewritten unchanged.
            if (WindowState == WindowState.Normal)
            {
                // Invariant "0.##" keeps at most two decimals with a dot separator, so 123.456 is
                // stored as 123.46.
                _state["left"] = Left.ToString("0.##", CultureInfo.InvariantCulture);
                _state["top"] = Top.ToString("0.##", CultureInfo.InvariantCulture);
                _state["width"] = Width.ToString("0.##", CultureInfo.InvariantCulture);
                _state["height"] = Height.ToString("0.##", CultureInfo.InvariantCulture);
            }
            string path = StatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var sb = new StringBuilder();
            foreach (var kv in _state) sb.AppendLine(kv.Key + "=" + kv.Value);
            // The whole file is rewritten from _state, including keys loaded but never set here.
            File.WriteAllText(path, sb.ToString());
        }
        catch { }
    }

    private bool Num(string key, out double v)
    {
        v = 0;
        // Returns false and leaves v at 0 when the key is missing or its value does not parse as
        // an invariant-culture number.
        return _state.TryGetValue(key, out var s)
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    private bool Flag(string key, bool def)
    {
        // The default applies only when the key is absent. Any stored value other than "1" or a
        // case-insensitive "true" reads as false.
        if (!_state.TryGetValue(key, out var s)) return def;
        return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
    }

    private void RestoreGeometry()
    {
        // All four values must parse, or the default startup location stays in effect.
        if (!Num("left", out double left) || !Num("top", out double top)
            || !Num("width", out double width) || !Num("height", out double height)) return;
        // An undersized saved size discards the saved position as well.
        if (width < MinW || height < MinH) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    private void EnsureOnScreen()
    {
        double vl = SystemParameters.VirtualScreenLeft;
        double vt = SystemParameters.VirtualScreenTop;
        double vw = SystemParameters.VirtualScreenWidth;
        double vh = SystemParameters.VirtualScreenHeight;
        // Clamping the size first keeps the centering offsets below from going negative.
        if (Width > vw) Width = vw;
        if (Height > vh) Height = vh;
        // The window must overlap the virtual screen by at least 100 px on each axis. On a
        // 1920-wide screen at 0, Left 1850 exceeds 1820, so the window is recentered.
        if (Left + Width < vl + 100 || Left > vl + vw - 100 || Top + Height < vt + 100 || Top > vt + vh - 100)
        {
            Left = vl + (vw - Width) / 2;
            Top = vt + (vh - Height) / 2;
        }
    }

    private void ApplySidebar()
    {
        SideCol.Width = new GridLength(_sideCollapsed ? SideWCollapsed : SideW);
        SideScroll.Visibility = _sideCollapsed ? Visibility.Collapsed : Visibility.Visible;
        // The null check covers a glyph that is not yet created.
        if (CollapseGlyph != null) CollapseGlyph.Text = _sideCollapsed ? "»" : "«";
        ApplyShellClip();
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        _sideCollapsed = !_sideCollapsed;
        // Stored as "1" or "0", which Flag reads back.
        _state["sidebar"] = _sideCollapsed ? "1" : "0";
        ApplySidebar();
        SaveState();
    }

    private void SetGroup(string key, StackPanel body, TextBlock arrow, bool show)
    {
        // The state entry is updated but not written; callers decide when to save.
        body.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        arrow.Text = show ? "▾" : "▸";
        _state[key] = show ? "1" : "0";
    }

    private void RestoreGroups()
    {
        // Only visible group headers are restored, each defaulting to collapsed when no saved
        // value exists.
        if (GrpLoad.Visibility == Visibility.Visible) SetGroup("grp.load", LoadBody, ArwLoad, Flag("grp.load", false));
        if (GrpBbu.Visibility == Visibility.Visible) SetGroup("grp.bbu", BbuBody, ArwBbu, Flag("grp.bbu", false));
        if (GrpFenrong.Visibility == Visibility.Visible) SetGroup("grp.fenrong", FenrongBody, ArwFenrong, Flag("grp.fenrong", false));
    }

    private void ScheduleSave()
    {
        // The timer is created once and reused. Each call restarts the 800 ms interval, so a save
        // happens 800 ms after the last move or resize.
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            _saveTimer.Tick += (_, _) =>
            {
                // Stopping in Tick makes each restart fire only once.
                _saveTimer.Stop();
                SaveState();
            };
        }
        _saveTimer.Stop();
        _saveTimer.Start();
    }
}
