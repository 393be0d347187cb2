/*
 * Shows the saved servers as cards and lets the user start, stop, force-kill, open, reveal, delete
 * and import them. A two-second timer calls Bind. Bind rebuilds the cards only when ServerStore's
 * list has changed in length or object identity; otherwise each ServerCard raises notifications
 * just for values that moved. Each row button carries its ServerCard in Tag. The handlers act on
 * the card's ServerInstance through ServerHub, ServerStore or a new ServerWindow, then call Bind
 * so the list updates before the next tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    // 服务器列表单行的响应式包装
    public class ServerCard : INotifyPropertyChanged
    {
        /// <summary>
        /// Every display property below is computed from Server on each read. None of them notify
        /// by themselves; Refresh raises their change events.
        /// </summary>
        public ServerInstance Server { get; set; }
        public string Name => Server.Name;
        public string SubText => Server.VersionText + "    ·    端口 " + Server.Port;
        public string PathText => Server.Directory;
        /// <summary>
        /// Nullable so the first Refresh always notifies: null never equals the current running
        /// flag.
        /// </summary>
        private bool? _running;
        private string _name, _subText, _pathText, _softwareId;

        public string Icon => ServerHub.IsRunning(Server) ? "\uE71A" : "\uE7B8";
        public string ActionText => ServerHub.IsRunning(Server) ? "停止" : "启动";
        public string StatusText => ServerHub.IsRunning(Server) ? "运行中" : "已停止";
        public Brush StatusBrush => ServerHub.IsRunning(Server)
            ? new SolidColorBrush(Color.FromRgb(76, 208, 125))
            : new SolidColorBrush(Color.FromRgb(139, 147, 165));
        public Brush AccentBrush
        {
            get
            {
                var sw = ServerSoftware.Find(Server.SoftwareId);
                // Falls back to gray when no software entry matches SoftwareId. Accent must be a
                // colour string that BrushConverter can parse.
                return sw != null ? (Brush)new BrushConverter().ConvertFromString(sw.Accent) : Brushes.Gray;
            }
        }

        /// <summary>运行状态变化时通知 UI 刷新（由定时器触发）。</summary>
        public void Refresh()
        {
            bool now = ServerHub.IsRunning(Server);
            // Compares cached snapshots with current values and notifies only the names that
            // changed, so a quiet tick raises no events. The four running-state properties share
            // one cached flag.
            if (_running != now)
            {
                _running = now;
                Notify("Icon");
                Notify("ActionText");
                Notify("StatusText");
                Notify("StatusBrush");
            }
            if (_name != Name)       { _name = Name;       Notify("Name"); }
            if (_subText != SubText) { _subText = SubText; Notify("SubText"); }
            if (_pathText != PathText) { _pathText = PathText; Notify("PathText"); }
            // Keyed on SoftwareId rather than on the brush, because every AccentBrush read builds
            // a new brush object and would never compare equal.
            if (_softwareId != Server.SoftwareId) { _softwareId = Server.SoftwareId; Notify("AccentBrush"); }
        }
        private void Notify(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public partial class LaunchView : UserControl
    {
        private readonly List<ServerCard> _cards = new List<ServerCard>();
        private readonly DispatcherTimer _timer;

        public LaunchView()
        {
            InitializeComponent();
            // The timer runs from construction, stops on Unloaded and resumes on Loaded. Loaded
            // also binds at once instead of waiting up to two seconds.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _timer.Tick += delegate { Bind(); };
            _timer.Start();
            Unloaded += delegate { _timer.Stop(); };
            Loaded += delegate { _timer.Start(); Bind(); };
        }

        public void Refresh() { Bind(); }

        private void Bind()
        {
            var list = ServerStore.Current.Servers;
            // Cards are kept only if they match the store's list by reference, position by
            // position. A reorder, or an entry replaced by a new object with equal data, forces a
            // rebuild.
            bool same = _cards.Count == list.Count;
            if (same)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (!ReferenceEquals(_cards[i].Server, list[i])) { same = false; break; }
                }
            }
            if (same)
            {
                // 仅更新状态展示
                foreach (var c in _cards) c.Refresh();
            }
            else
            {
                _cards.Clear();
                foreach (var s in list) _cards.Add(new ServerCard { Server = s });
                // Clearing ItemsSource first makes the list regenerate its rows. Reassigning the
                // same List instance would not change the property, and a plain List raises no
                // collection events.
                ServerList.ItemsSource = null;
                ServerList.ItemsSource = _cards;
                foreach (var c in _cards) c.Refresh();
            }
            bool empty = _cards.Count == 0;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            ServerList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current?.NavigateTo("download");
        }

        private async void StartStop_Click(object sender, RoutedEventArgs e)
        {
            var card = (sender as FrameworkElement)?.Tag as ServerCard;
            if (card == null) return;
            var inst = card.Server;
            // A graceful stop is awaited here. Starting is left to a new ServerWindow opened with
            // autoStart, whose Loaded handler starts the server.
            if (ServerHub.IsRunning(inst))
            {
                var runner = ServerHub.Peek(inst.Id);
                if (runner != null) await runner.StopAsync(30000);
            }
            else
            {
                OpenServerWindow(inst, autoStart: true);
            }
            // After a stop, this shows the stopped state at once. After opening a window, the
            // server may not be running yet.
            Bind();
        }

        private void StartStop_DoubleClick(object sender, MouseEventArgs e)
        {
            var card = (sender as FrameworkElement)?.Tag as ServerCard;
            if (card == null || !ServerHub.IsRunning(card.Server)) return;
            // Acts only while the server runs; on a stopped server the double-click is left
            // unhandled.
            e.Handled = true;
            var runner = ServerHub.Peek(card.Server.Id);
            if (runner != null) runner.Kill();
            Bind();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var card = (sender as FrameworkElement)?.Tag as ServerCard;
            if (card == null) return;
            OpenServerWindow(card.Server, autoStart: false);
        }

        private void OpenServerWindow(ServerInstance inst, bool autoStart)
        {
            var win = new ServerWindow(inst, autoStart);
            // Setting Owner makes the window minimize and close together with the main window.
            win.Owner = MainWindow.Current;
            win.Show();
        }

        private async void Folder_Click(object sender, RoutedEventArgs e)
        {
            var card = (sender as FrameworkElement)?.Tag as ServerCard;
            if (card == null) return;
            try
            {
                // The quotes keep a directory with spaces as a single argument to explorer.
                Process.Start("explorer.exe", "\"" + card.Server.Directory + "\"");
            }
            catch (Exception ex)
            {
                await AppDialog.AlertAsync(this, "无法打开文件夹", ex.Message, "知道了");
            }
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            var card = (sender as FrameworkElement)?.Tag as ServerCard;
            if (card == null) return;
            if (ServerHub.IsRunning(card.Server))
            {
                await AppDialog.AlertAsync(this, "无法删除", "服务器正在运行，请先在控制台停止服务器。", "知道了");
                return;
            }
            bool ok = await AppDialog.ConfirmAsync(this, "删除服务器",
                "将永久删除「" + card.Server.Name + "」的服务器文件夹及其中所有文件：\n\n" + card.Server.Directory + "\n\n此操作不可撤销。",
                "永久删除", "取消", danger: true);
            if (!ok) return;
            string error = null;
            try
            {
                string dir = card.Server.Directory;
                // A blank or missing directory is skipped rather than treated as an error, so the
                // entry is still removed below.
                if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir))
                {
                    // Recursive delete runs on a worker thread so the UI keeps responding during
                    // large deletions.
                    await Task.Run(() => System.IO.Directory.Delete(dir, true));
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // The entry leaves the store even when deletion failed. The error dialog comes after
            // Bind, so the list already shows the removal.
            ServerStore.Remove(card.Server);
            Bind();
            if (error != null)
            {
                await AppDialog.AlertAsync(this, "删除未完成", "已从列表移除，但部分文件无法删除：\n" + error, "知道了");
            }
        }

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择服务端 jar 文件",
                Filter = "Minecraft 服务端 (*.jar)|*.jar|所有文件 (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                string warning;
                // FromJar either returns an instance with an optional warning or throws. A throw
                // skips AddOrUpdate, so nothing is stored.
                var inst = Importer.FromJar(dlg.FileName, out warning);
                ServerStore.AddOrUpdate(inst);
                Bind();
                if (!string.IsNullOrEmpty(warning))
                    await AppDialog.AlertAsync(this, "导入提示", warning, "知道了");
            }
            catch (Exception ex)
            {
                await AppDialog.AlertAsync(this, "导入失败", ex.Message, "知道了");
            }
        }
    }
}
