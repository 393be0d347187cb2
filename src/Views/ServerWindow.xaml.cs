/*
 * Console window for one server. It takes the instance's ServerRunner from ServerHub, builds four
 * tab views once, and swaps them into TabHost; every tab gets this same runner. The header mirrors
 * the runner's state through a one-second timer and the RunningChanged event, which is queued onto
 * the UI thread. AutoRestarting empties the console. Closing while the server runs asks for
 * confirmation but leaves the process running. The Closed handler unhooks the runner events and
 * detaches the console tab.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    public partial class ServerWindow : Window
    {
        /// <summary>
        /// Status colours: green when ready, orange while starting, gray when stopped.
        /// </summary>
        private static readonly SolidColorBrush Green = new SolidColorBrush(Color.FromRgb(76, 208, 125));
        private static readonly SolidColorBrush Gray = new SolidColorBrush(Color.FromRgb(139, 147, 165));
        private static readonly SolidColorBrush Orange = new SolidColorBrush(Color.FromRgb(255, 184, 79));
        private static readonly SolidColorBrush Red = new SolidColorBrush(Color.FromRgb(255, 95, 95));

        private readonly ServerInstance _inst;
        private readonly ServerRunner _runner;
        private readonly InfoTab _infoTab;
        private readonly ConsoleTab _consoleTab;
        private readonly Tabs.AddonsTab _addonsTab;
        private readonly AdvancedTab _advancedTab;
        private readonly DispatcherTimer _tick;
        /// <summary>
        /// Set while a graceful stop is awaited, so further clicks on the power button don't issue
        /// another stop.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// Lets the second Close call, made after the user confirms, pass through OnClosing.
        /// </summary>
        private bool _closeConfirmed;

        public ServerWindow(ServerInstance inst, bool autoStart)
        {
            InitializeComponent();
            WindowEffects.Attach(this);
            _inst = inst;
            _runner = ServerHub.Get(inst);

            TxtServerName.Text = inst.Name;
            TxtServerVer.Text = inst.VersionText;

            _infoTab = new InfoTab(inst, _runner);
            _consoleTab = new ConsoleTab(_runner);
            _addonsTab = new Tabs.AddonsTab(inst, _runner);
            _advancedTab = new AdvancedTab(inst, _runner);
            _advancedTab.RestartRequested += async delegate { await RestartAsync(); };
            // The handler re-reads _inst, so only changes made to this same object reach the
            // header and the info tab.
            _advancedTab.ServerChanged += delegate
            {
                TxtServerName.Text = _inst.Name;
                TxtServerVer.Text = _inst.VersionText;
                _infoTab.RefreshInfo();
            };
            TabHost.Content = _infoTab;

            _runner.RunningChanged += Runner_RunningChanged;
            _runner.AutoRestarting += Runner_AutoRestarting;

            _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _tick.Tick += delegate { UpdateStatusUi(); };
            _tick.Start();

            // Starting on Loaded means the window is already shown when StartServer opens a dialog
            // with this window as owner.
            Loaded += delegate
            {
                UpdateStatusUi();
                if (autoStart) StartServer();
            };
            // Without unhooking, the runner would keep this closed window reachable and keep
            // queueing UI work to it.
            Closed += delegate
            {
                _tick.Stop();
                _runner.RunningChanged -= Runner_RunningChanged;
                _runner.AutoRestarting -= Runner_AutoRestarting;
                _consoleTab.Detach();
            };
        }

        private void Runner_RunningChanged(bool running)
        {
            // The update is queued to the dispatcher instead of touching controls directly from
            // the event's thread.
            Dispatcher.BeginInvoke(new Action(UpdateStatusUi));
        }

        private void Runner_AutoRestarting()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtStatus.Text = "服务器已关闭，正在自动重新启动 ...";
                _consoleTab.Clear();
                // Emptying both the view and the runner's buffer gives the restarted run a blank
                // log.
                _runner.ClearBuffer();
            }));
        }

        private void UpdateStatusUi()
        {
            bool running = _runner.IsRunning;
            // IsReady counts only while running, so a stale ready flag after exit cannot turn the
            // dot green.
            bool ready = running && _runner.IsReady;
            StatusDot.Fill = running ? (ready ? Green : Orange) : Gray;
            TxtStatus.Text = running ? (ready ? "运行中" : "启动中 ...") : "已停止";
            BtnPower.Content = running ? "停止服务器" : "启动服务器";
            BtnPower.Style = (Style)FindResource(running ? "DangerButton" : "PrimaryButton");
            if (running)
            {
                var up = DateTime.UtcNow - _runner.StartedAt;
                // Hours come from TotalHours so uptimes past a day keep counting. For example, 26
                // h 5 m 9 s shows 26:05:09, not 02:05:09.
                TxtUptime.Text = string.Format("已运行 {0:00}:{1:00}:{2:00}", (int)up.TotalHours, up.Minutes, up.Seconds);
            }
            else
            {
                TxtUptime.Text = _inst.MaxMemoryMb + " MB  ·  端口 " + _inst.Port;
            }
        }

        private async void StartServer()
        {
            // This early return makes a start a no-op while the runner still reports running.
            if (_runner.IsRunning) return;
            try
            {
                // FindBest receives the stored path. The install it picks is written back to
                // _inst, so later starts use that path.
                var java = JavaManager.FindBest(_inst.JavaPath);
                if (java == null)
                {
                    await AppDialog.AlertAsync(this, "无法启动服务器", "未找到可用的 Java，请在「高级 → 运行环境」中指定 Java 路径。", "知道了");
                    return;
                }
                _inst.JavaPath = java.Path;
                TxtStatus.Text = "启动中 ...";
                // 清空控制台缓冲
                _consoleTab.Clear();
                _runner.ClearBuffer();
                _runner.Start(_inst);
            }
            catch (Exception ex)
            {
                await AppDialog.AlertAsync(this, "启动失败", ex.Message, "知道了");
            }
            // Runs after a failed start too; only the missing-Java case returns before it.
            UpdateStatusUi();
        }

        private async Task RestartAsync()
        {
            if (_runner.IsRunning)
            {
                TxtStatus.Text = "正在停止 ...";
                await _runner.StopAsync(30000);
                // If the stop did not finish in time, the runner still reports running and
                // StartServer returns at once, so the restart ends up only as a stop.
                await Task.Delay(700);
            }
            StartServer();
        }

        /// <summary>单击：停止 / 启动。</summary>
        private async void Power_Click(object sender, RoutedEventArgs e)
        {
            if (_runner.IsRunning)
            {
                if (_stopping) return;
                _stopping = true;
                try
                {
                    await _runner.StopAsync(30000);
                }
                finally
                {
                    // The finally block clears the flag even when StopAsync throws, so the button
                    // is not locked out.
                    _stopping = false;
                }
            }
            else
            {
                StartServer();
            }
            UpdateStatusUi();
        }

        /// <summary>双击：强制停止。</summary>
        private void Power_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!_runner.IsRunning) return;
            e.Handled = true;
            // Ends the process at once instead of the graceful stop used by a single click.
            _runner.Kill();
            TxtStatus.Text = "正在强制停止 ...";
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // 标签初始化时会提前触发 Checked，此时控件尚未从 XAML 赋值，直接忽略。
            if (TabHost == null) return;
            var rb = sender as RadioButton;
            if (rb == null) return;
            FrameworkElement shown = null;
            // The tab's Tag selects the view; any other or missing tag falls back to the info tab.
            switch (rb.Tag as string)
            {
                case "console":
                    TabHost.Content = _consoleTab;
                    TxtTabTitle.Text = "控制台  ·  实时日志与指令";
                    _consoleTab.FocusInput();
                    shown = _consoleTab;
                    break;
                case "addons":
                    TabHost.Content = _addonsTab;
                    TxtTabTitle.Text = "插件 / 模组  ·  从 Modrinth / CurseForge 一键安装";
                    shown = _addonsTab;
                    break;
                case "advanced":
                    TabHost.Content = _advancedTab;
                    TxtTabTitle.Text = "高级  ·  服务端与世界配置";
                    // Reloads the tab's data each time it is shown, because the tab object is
                    // reused across switches.
                    _advancedTab.RefreshInfo();
                    shown = _advancedTab;
                    break;
                default:
                    TabHost.Content = _infoTab;
                    TxtTabTitle.Text = "信息  ·  运行状态";
                    _infoTab.RefreshInfo();
                    shown = _infoTab;
                    break;
            }
            if (shown != null) UiKit.FadeSlideInY(shown, slidePx: 10);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (e.ClickCount == 2) { WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized; }
            else { try { DragMove(); } catch { } }
        }
        private void Min_Click(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void Max_Click(object sender, RoutedEventArgs e) { WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized; }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// e.Cancel must be set before the first await, because WPF reads it as soon as this async
        /// void method yields.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_runner.IsRunning && !_closeConfirmed)
            {
                e.Cancel = true;
                bool ok = await AppDialog.ConfirmAsync(this, "关闭控制台",
                    "服务器仍在运行。关闭窗口不会停止服务器，是否继续关闭？\n（可以在「启动」页面重新打开控制台）", "继续关闭", "取消");
                if (!ok) return;
                _closeConfirmed = true;
                // Re-enters OnClosing with _closeConfirmed set, so this time the close reaches the
                // base call.
                Close();
                return;
            }
            // Reset on each pass that reaches the base call, so one confirmation covers only one
            // close.
            _closeConfirmed = false;
            base.OnClosing(e);
        }
    }
}
