/*
 * Shows one server instance's settings and its live state. RefreshInfo reads the instance fields
 * and re-reads the properties file on each call. A one-second timer refreshes the running state
 * and uptime, and the runner's PlayersChanged event rebuilds the player list. The timer and the
 * subscription follow the Loaded and Unloaded events, and each Loaded calls RefreshInfo again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    public partial class InfoTab : UserControl
    {
        private readonly ServerInstance _inst;
        private readonly ServerRunner _runner;
        private readonly DispatcherTimer _timer;
        private string _localIp;

        public InfoTab(ServerInstance inst, ServerRunner runner)
        {
            InitializeComponent();
            _inst = inst;
            _runner = runner;
            _localIp = GetLocalIp();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => UpdateDynamic();
            _timer.Start();
            // The timer and the player subscription run only while the tab is loaded, so the
            // long-lived runner does not keep a closed tab alive. Loaded also re-reads the
            // settings shown.
            this.Unloaded += (s, e) => { _timer.Stop(); _runner.PlayersChanged -= OnPlayersChanged; };
            this.Loaded += (s, e) => { _timer.Start(); _runner.PlayersChanged += OnPlayersChanged; RefreshInfo(); };
        }

        public void RefreshInfo()
        {
            TxtVersion.Text = _inst.VersionText;
            TxtMcVersion.Text = _inst.McVersion;
            TxtSoftware.Text = _inst.SoftwareName + (string.IsNullOrEmpty(_inst.LoaderVersion) ? "" : " " + _inst.LoaderVersion);
            TxtPort.Text = _inst.Port.ToString();
            TxtDir.Text = _inst.Directory;

            var props = new PropertiesFile(_inst.PropertiesPath);
            bool online = props.GetBool("online-mode", true);
            TxtOnlineMode.Text = online ? "开启（正版）" : "关闭（离线）";
            TxtOnlineMode.Foreground = online ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("WarnBrush");
            int max = props.GetInt("max-players", 20);

            TxtMemory.Text = _inst.MaxMemoryMb + " MB";
            TxtMemoryRange.Text = _inst.MinMemoryMb + " ~ " + _inst.MaxMemoryMb + " MB";
            // Shows the name of the folder two levels above the java executable. For
            // C:\Java\jdk17\bin\java.exe, the two GetDirectoryName calls give C:\Java\jdk17 and
            // GetFileName returns jdk17.
            TxtJava.Text = string.IsNullOrEmpty(_inst.JavaPath) ? "（自动选择）" : System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(_inst.JavaPath)));
            TxtEncoding.Text = _inst.OutputEncoding;
            TxtLaunchMode.Text = _inst.Mode == LaunchMode.ArgsFile ? "参数文件（Forge/NeoForge）" : "可执行 jar";
            TxtAddress.Text = _localIp + ":" + _inst.Port;
            TxtPlayerCount.Text = _runner.Players.Count + " / " + max;

            UpdatePlayers();
            UpdateDynamic();
        }

        private void UpdateDynamic()
        {
            bool running = _runner.IsRunning;
            // Three states are shown: running and ready, running but not yet ready, or stopped,
            // each with its own badge brush.
            TxtState.Text = running ? (_runner.IsReady ? "运行中" : "启动中 ...") : "已停止";
            StatusBadge.Background = running
                ? (_runner.IsReady ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("WarnBrush"))
                : (Brush)FindResource("TextDimBrush");

            if (running)
            {
                var up = DateTime.UtcNow - _runner.StartedAt;
                // Total hours are used so uptime past a day does not wrap: 26 h 5 min 3 s shows as
                // 26:05:03.
                TxtUptime.Text = $"在线时长 {(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00}";
            }
            else
            {
                // With no jar path set, the uptime text is left empty instead of saying the server
                // is not running.
                TxtUptime.Text = string.IsNullOrEmpty(_inst.JarPath) ? "" : "未运行";
            }
        }

        private void OnPlayersChanged(string name)
        {
            // Posts the update to the dispatcher, so the list is rebuilt on the UI thread
            // whichever thread raised the event. The name argument is not used.
            Dispatcher.BeginInvoke(new Action(UpdatePlayers));
        }

        private void UpdatePlayers()
        {
            // Takes a copy of the players. Setting ItemsSource to null first makes the list
            // control drop its old items before the new list is bound.
            var list = new List<string>(_runner.Players);
            PlayerList.ItemsSource = null;
            PlayerList.ItemsSource = list;

            TxtPlayerBadge.Text = list.Count + " 人";
            TxtNoPlayer.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var props = new PropertiesFile(_inst.PropertiesPath);
            // The max-players value is read from the properties file again here, so the count
            // matches what RefreshInfo shows.
            TxtPlayerCount.Text = list.Count + " / " + props.GetInt("max-players", 20);
        }

        private static string GetLocalIp()
        {
            try
            {
                foreach (var addr in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (addr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr))
                        return addr.ToString();
            }
            catch { }
            return "127.0.0.1";
        }
    }
}
