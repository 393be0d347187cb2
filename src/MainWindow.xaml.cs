/*
 * Hosts the launcher shell: side-navigation radio buttons whose Checked handler swaps one cached
 * page into ContentHost, plus a custom title bar. On load it selects the home entry, starts an
 * update check without awaiting it, then awaits Java detection to fill the sidebar status. Other
 * code reaches the window through the static Current and switches pages with NavigateTo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ELTARO.Views;

namespace ELTARO
{
    public partial class MainWindow : Window
    {
        public static MainWindow? Current { get; private set; }

        /// <summary>
        /// Each page is built on its first visit and reused afterwards, so page state survives
        /// switching. The multiplayer page is detached when the window closes.
        /// </summary>
        private HomeView? _home;
        private LaunchView? _launch;
        private DownloadView? _download;
        private MultiplayerTab? _multiplayer;
        private SettingsView? _settings;
        private AboutView? _about;
        private bool _updateChecked;

        public MainWindow()
        {
            InitializeComponent();
            Current = this;
            Services.WindowEffects.Attach(this);
            Loaded += OnLoaded;
            Closed += (s, e) => { if (_multiplayer != null) _multiplayer.Detach(); };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 导航先行：切换立即生效，下面的慢任务（检测/联网）各自独立更新自己的区域，僵了也不冻住窗口
            NavHome.IsChecked = true;
            TxtSideVersion.Text = "v" + Services.UpdateService.CurrentVersion + "  ·  .NET Framework 4.7.2";
            // 更新检查不阻塞窗口首绘
            CheckUpdatesOnStartAsync();
            // Because the update check is not awaited, detection runs while that check may still
            // be in flight. The status text keeps its XAML value until detection completes.
            var javas = await Services.JavaManager.DetectAsync();
            // An empty list selects the warning text and brush; otherwise the count and the first
            // entry's Major are shown.
            TxtJavaStatus.Text = javas.Count == 0
                ? "未检测到 Java，请前往「下载 / 创建」配置。"
                : $"已找到 {javas.Count} 个 Java（最高 Java {javas[0].Major}）";
            TxtJavaStatus.Foreground = javas.Count == 0
                ? (System.Windows.Media.Brush)FindResource("WarnBrush")
                : (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }

        /// <summary>
        /// 启动时检查更新：有新版本就按「更新规则」提示（或自动更新）。
        /// 细原则：永远不在主窗口首绘之前做；检查失败时静默跳过，绝不让弹窗替代窗口出现。
        /// </summary>
        private async void CheckUpdatesOnStartAsync()
        {
            // The flag is set before the first await, so a second call returns at once even while
            // the first is still running.
            if (_updateChecked) return;
            _updateChecked = true;
            var settings = Services.ServerStore.Current;
            if (settings.UpdateMode == Models.UpdateMode.Off) return;

            Services.UpdateInfo? info;
            // Any failure of the check is swallowed so startup never shows an error here, and a
            // null result ends the check the same way.
            try { info = await Services.UpdateService.CheckAsync(settings.UpdateFeedUrl); }
            catch { return; }
            if (info == null) return;

            string notes = string.IsNullOrEmpty(info.Notes) ? "" : "\n\n更新内容：\n" + info.Notes;
            string detail = "当前版本 v" + Services.UpdateService.CurrentVersion + " → 最新版本 v" + info.Version + notes;

            // Auto mode installs without asking only while no server is running. With a server
            // running it falls through to the same confirmation prompt the other non-Off modes
            // use.
            if (settings.UpdateMode == Models.UpdateMode.Auto && !Services.ServerHub.AnyRunning)
            {
                var autoError = await Services.UpdateService.DownloadAndInstallAsync(info);
                // A null return from DownloadAndInstallAsync counts as success and the app shuts
                // down for the update. Any string is shown as the error message.
                if (autoError == null) { Application.Current.Shutdown(); return; }
                await Views.AppDialog.AlertAsync(this, "自动更新失败", autoError + "\n\n可以到「设置」里手动检查更新。", "知道了");
                return;
            }

            bool ok = await Views.AppDialog.ConfirmAsync(this,
                "发现新版本 v" + info.Version, detail + "\n\n是否立即更新？更新会关闭程序，替换文件后自动重启。",
                okText: "立即更新", cancelText: "稍后");
            if (!ok) return;
            var error = await Services.UpdateService.DownloadAndInstallAsync(info);
            if (error == null) Application.Current.Shutdown();
            else await Views.AppDialog.AlertAsync(this, "更新失败", error, "知道了");
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised while InitializeComponent is still applying XAML, before
            // ContentHost is assigned, and this guard skips that early call.
            if (ContentHost == null) return;
            if (sender is not RadioButton rb) return;
            // Unknown or missing tags fall through to the home page. Launch and home are refreshed
            // on every visit, and download is reset with PrepareNew before it is shown. The other
            // pages keep whatever state they had.
            switch (rb.Tag as string)
            {
                case "launch":
                    if (_launch == null) _launch = new LaunchView();
                    Services.UiKit.Swap(ContentHost, _launch, 18);
                    _launch.Refresh();
                    TxtPageTitle.Text = "启动  ·  服务器列表";
                    break;
                case "download":
                    if (_download == null) _download = new DownloadView();
                    _download.PrepareNew();
                    Services.UiKit.Swap(ContentHost, _download, 18);
                    TxtPageTitle.Text = "下载  ·  创建新服务器";
                    break;
                case "multiplayer":
                    if (_multiplayer == null) _multiplayer = new MultiplayerTab(null);
                    Services.UiKit.Swap(ContentHost, _multiplayer, 18); // 组件常驻标签，切页面只加减，状态不动
                    TxtPageTitle.Text = "联机  ·  局域网世界编号联机";
                    break;
                case "settings":
                    if (_settings == null) _settings = new SettingsView();
                    Services.UiKit.Swap(ContentHost, _settings, 18);
                    TxtPageTitle.Text = "设置  ·  更新规则与全局选项";
                    break;
                case "about":
                    if (_about == null) _about = new AboutView();
                    Services.UiKit.Swap(ContentHost, _about, 18);
                    TxtPageTitle.Text = "关于 ELTARO";
                    break;
                default:
                    if (_home == null) _home = new HomeView();
                    Services.UiKit.Swap(ContentHost, _home, 18);
                    _home.Refresh();
                    TxtPageTitle.Text = "主页  ·  概览";
                    break;
            }
        }

        /// <summary>从外部跳转到某个导航项。</summary>
        public void NavigateTo(string tag)
        {
            // This only checks a radio button and lets Nav_Checked do the swap. If that button is
            // already checked, no Checked event is raised and the page is not refreshed.
            switch (tag)
            {
                case "launch": NavLaunch.IsChecked = true; break;
                case "download": NavDownload.IsChecked = true; break;
                case "multiplayer": NavMultiplayer.IsChecked = true; break;
                case "settings": NavSettings.IsChecked = true; break;
                case "about": NavAbout.IsChecked = true; break;
                default: NavHome.IsChecked = true; break;
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove throws when the left button is no longer down, so that exception is
            // swallowed.
            if (e.ClickCount == 2) ToggleMaximize();
            else { try { DragMove(); } catch { } }
        }

        private void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Max_Click(object sender, RoutedEventArgs e) => ToggleMaximize();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Keeps the maximize button's glyph in step with the window state, including changes
            // not made through Max_Click.
            if (BtnMax != null && BtnMax.Content is System.Windows.Controls.TextBlock tb)
                tb.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }
    }
}
