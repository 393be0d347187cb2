/*
 * Loads the stored settings from ServerStore.Current into the page's controls, then writes each
 * user change back to that object and calls ServerStore.Save at once. The _ready flag keeps the
 * change handlers idle while the constructor sets the first control values, so loading does not
 * trigger saves. The check button drives UpdateService: it checks the feed, asks through
 * AppDialog, downloads while showing a progress bar, then shuts the application down so the update
 * can install. The other handlers open the data folder, the error log and a web page through the
 * shell, and show any failure in an alert dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// False until the constructor has filled the controls; the change handlers return early
        /// while it is false, because setting IsChecked or Text in the constructor raises their
        /// Checked or Changed events.
        /// </summary>
        private bool _ready;

        public SettingsView()
        {
            InitializeComponent();

            var s = ServerStore.Current;
            // Any mode other than Off or Auto, Prompt included, checks the prompt radio button.
            switch (s.UpdateMode)
            {
                case UpdateMode.Off: RadOff.IsChecked = true; break;
                case UpdateMode.Auto: RadAuto.IsChecked = true; break;
                default: RadPrompt.IsChecked = true; break;
            }

            // An empty or whitespace feed in the store shows the default feed, but the stored
            // value itself is left unchanged here.
            TxtFeed.Text = string.IsNullOrWhiteSpace(s.UpdateFeedUrl) ? "https://downloads.example/updates/latest.json" : s.UpdateFeedUrl;
            ChkTrustRelay.IsChecked = s.TrustSelfSignedRelay;
            TxtDataDir.Text = AppSettings.AppDataDir;
            TxtVersionInfo.Text = "当前版本 v" + UpdateService.CurrentVersion + "  ·  更新源 " +
                                  (string.IsNullOrWhiteSpace(s.UpdateFeedUrl) ? "https://downloads.example/updates/latest.json" : s.UpdateFeedUrl);
            UpdateModeHint();
            // Set last so that every event raised by the assignments above is ignored.
            _ready = true;
        }

        // ---------- 自动更新 ----------

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            string tag = (sender as RadioButton)?.Tag as string;
            // The radio button's Tag string picks the mode; a missing or unknown tag falls back to
            // Prompt.
            UpdateMode mode = tag == "Off" ? UpdateMode.Off : tag == "Auto" ? UpdateMode.Auto : UpdateMode.Prompt;
            ServerStore.Current.UpdateMode = mode;
            ServerStore.Save();
            UpdateModeHint();
        }

        /// <summary>
        /// Reads the mode from the store, so it must run after the store has been updated.
        /// </summary>
        private void UpdateModeHint()
        {
            switch (ServerStore.Current.UpdateMode)
            {
                case UpdateMode.Off:
                    TxtModeHint.Text = "启动时不检查更新；需要时可在本页点「立即检查更新」。";
                    break;
                case UpdateMode.Auto:
                    TxtModeHint.Text = "程序启动的瞬间自动检查并下载新版本，随后关闭程序、替换文件并自动重启。若检测到有服务器正在运行，本次改为弹窗询问。";
                    break;
                default:
                    TxtModeHint.Text = "程序启动的瞬间检查一次，发现新版本会弹窗询问（带淡入动画），确认后才下载并更新。";
                    break;
            }
        }

        private void Feed_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // A blank box stores the default feed rather than an empty string, so the version line
            // below always names a feed.
            var url = (TxtFeed.Text ?? "").Trim();
            ServerStore.Current.UpdateFeedUrl = string.IsNullOrEmpty(url) ? "https://downloads.example/updates/latest.json" : url;
            ServerStore.Save();
            TxtVersionInfo.Text = "当前版本 v" + UpdateService.CurrentVersion + "  ·  更新源 " + ServerStore.Current.UpdateFeedUrl;
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled for the whole check so a second click cannot start a parallel check;
            // the finally block enables it again on every path.
            BtnCheck.IsEnabled = false;
            UpdateBar.IsIndeterminate = false;
            UpdateBar.Value = 0;
            UpdateBar.Visibility = Visibility.Collapsed;
            TxtUpdateState.Text = "正在检查更新 ...";
            try
            {
                var info = await UpdateService.CheckAsync(ServerStore.Current.UpdateFeedUrl);
                // A null result from CheckAsync is treated as no newer version.
                if (info == null)
                {
                    TxtUpdateState.Text = "已是最新版本（v" + UpdateService.CurrentVersion + "）";
                    return;
                }
                string notes = string.IsNullOrEmpty(info.Notes) ? "" : "\n\n更新内容：\n" + info.Notes;
                // Adds a warning when servers are running, since closing the program stops them.
                string running = ServerHub.AnyRunning ? "\n\n注意：检测到有服务器正在运行，更新会关闭程序并中断这些服务器。" : "";
                bool ok = await AppDialog.ConfirmAsync(this,
                    "发现新版本 v" + info.Version,
                    "当前版本 v" + UpdateService.CurrentVersion + " → 最新版本 v" + info.Version + notes + running +
                    "\n\n是否立即更新？（更新会关闭程序，替换文件后自动重启）", "立即更新", "稍后", false);
                if (!ok)
                {
                    TxtUpdateState.Text = "已发现 v" + info.Version + "，稍后可在本页再次更新";
                    return;
                }
                UpdateBar.Visibility = Visibility.Visible;
                TxtUpdateState.Text = "正在下载 v" + info.Version + " ...";
                // Progress arrives as a fraction, scaled to 0–100 and capped: 0.42 shows 42, 1.3
                // shows 100. A negative value switches the bar to indeterminate. Progress<T> runs
                // this callback on the UI thread it was created on.
                var progress = new System.Progress<double>(p =>
                {
                    if (p < 0) { UpdateBar.IsIndeterminate = true; }
                    else { UpdateBar.IsIndeterminate = false; UpdateBar.Value = System.Math.Min(100, p * 100); }
                });
                string error = await UpdateService.DownloadAndInstallAsync(info, progress, System.Threading.CancellationToken.None);
                // A null return means the install has started; any other value is the error text
                // to show.
                if (error == null)
                {
                    UpdateBar.Value = 100;
                    TxtUpdateState.Text = "更新已开始，程序即将关闭并在替换完成后自动重启 ...";
                    // Closing the program lets the running install replace its files.
                    Application.Current.Shutdown();
                }
                else
                {
                    TxtUpdateState.Text = error;
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures from the check, the dialog or the download and shows the
                // exception message.
                TxtUpdateState.Text = "检查失败：" + ex.Message;
            }
            finally
            {
                BtnCheck.IsEnabled = true;
            }
        }

        private void Trust_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            bool trust = ChkTrustRelay.IsChecked == true;
            ServerStore.Current.TrustSelfSignedRelay = trust;
            // Set on MultiplayerRelay as well as in the store, so the change applies without a
            // restart.
            MultiplayerRelay.TrustSelfSignedRelay = trust;
            ServerStore.Save();
        }

        // ---------- 数据 / 链接 ----------

        private async void OpenData_Click(object sender, RoutedEventArgs e)
        {
            // The path is quoted so that folders with spaces open correctly.
            try { Process.Start("explorer.exe", "\"" + AppSettings.AppDataDir + "\""); }
            catch (System.Exception ex) { await AppDialog.AlertAsync(this, "无法打开目录", ex.Message, "知道了"); }
        }

        private async void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            string log = Path.Combine(AppSettings.AppDataDir, "error.log");
            // A missing log file is taken to mean that no errors have been recorded.
            if (!File.Exists(log))
            {
                await AppDialog.AlertAsync(this, "没有错误日志", "目前没有记录到错误，错误日志为空。", "知道了");
                return;
            }
            // UseShellExecute opens the log in the program associated with its file type.
            try { Process.Start(new ProcessStartInfo(log) { UseShellExecute = true }); }
            catch (System.Exception ex) { await AppDialog.AlertAsync(this, "无法打开日志", ex.Message, "知道了"); }
        }

        private async void OpenSite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://downloads.example/") { UseShellExecute = true });
            }
            catch (System.Exception ex) { await AppDialog.AlertAsync(this, "无法打开链接", ex.Message, "知道了"); }
        }
    }
}
