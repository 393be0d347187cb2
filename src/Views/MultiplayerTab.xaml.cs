/*
 * Runs the multiplayer tab. The host path checks that a local port answers as a Minecraft world,
 * registers it with a relay and shows the returned code. The join path checks a code against the
 * relay and starts a local proxy to the host's world. Both paths share one MultiplayerRelay, whose
 * Hosting and Joining flags decide which controls are enabled and whether player results are
 * shown. While hosting, a three-second timer polls player counts, either from a server this app
 * started or by querying the port directly. Detach must be called when the tab is discarded: it
 * stops the timer, unhooks the log handler and disposes the relay.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ELTARO.Models;
using ELTARO.Services;

namespace ELTARO.Views
{
    public partial class MultiplayerTab : UserControl
    {
        /// <summary>
        /// Host_Click compares the relay box against this built-in address case-insensitively to
        /// decide whether a loopback relay may be tried instead.
        /// </summary>
        const string DefaultRelay = "203.0.113.10:62997";
        /// <summary>
        /// Loopback port probed for a relay on this machine, used only when the relay box still
        /// holds DefaultRelay.
        /// </summary>
        const int LocalRelayPort = 3550;
        /// <summary>
        /// The one relay shared by host and join. Its Hosting and Joining flags decide the button
        /// states and whether player results are displayed.
        /// </summary>
        readonly MultiplayerRelay _relay = new MultiplayerRelay();
        readonly DispatcherTimer _playersTimer;
        /// <summary>
        /// Set after the first failed world query so the failure is logged once, not every three
        /// seconds. Any success or ResetPlayers clears it.
        /// </summary>
        bool _worldFailed;

        public MultiplayerTab(ServerInstance inst)
        {
            InitializeComponent();
            _relay.Log += Relay_Log;
            // Falls back to 25565 when no instance is given or its port is not positive; for
            // example, a null instance yields 25565.
            TxtGamePort.Text = (inst != null && inst.Port > 0 ? inst.Port : 25565).ToString();

            /* The setting is kept in the server store so it survives restarts. */
            bool trust = ServerStore.Current == null || ServerStore.Current.TrustSelfSignedRelay;
            // The checkbox and the static relay flag take the same value, and with no store loaded
            // it defaults to on. Because the flag is static, it applies to every relay instance.
            ChkTrustCert.IsChecked = trust;
            MultiplayerRelay.TrustSelfSignedRelay = trust;

            // Created stopped. Host_Click starts it only after hosting succeeds, and ResetPlayers
            // stops it.
            _playersTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _playersTimer.Tick += PlayersTimer_Tick;
        }

        public void Detach()
        {
            // The timer is stopped first so no tick queries through a disposed relay. Unhooking
            // Log keeps late relay messages from reaching this control.
            _playersTimer.Stop();
            _relay.Log -= Relay_Log;
            _relay.Dispose();
        }

        // ---------- player list ----------

        void PlayersTimer_Tick(object sender, EventArgs e) { RefreshPlayersAsync(); }

        /// <summary>
        /// Fills the player labels for the port in TxtGamePort. If the port text does not parse, it
        /// returns without touching the labels.
        /// </summary>
        async Task RefreshPlayersAsync()
        {
            int port;
            if (!int.TryParse((TxtGamePort.Text ?? "").Trim(), out port)) return;

            // A server started by this app on that port is preferred, because its tracked player
            // list needs no network query.
            ServerRunner runner = ServerHub.FindRunning(port);
            if (runner != null)
            {
                /* Server started by this app: use the player list it tracks. */
                if (!_relay.Hosting) return;
                // The cap is read from the instance's properties file. A missing path or any read
                // error leaves the default of 20.
                int max = 20;
                try { if (runner.Instance != null && !string.IsNullOrEmpty(runner.Instance.PropertiesPath)) max = new PropertiesFile(runner.Instance.PropertiesPath).GetInt("max-players", 20); } catch { }
                // The runner's players are copied into a new list before counting and joining
                // them.
                var names = new System.Collections.Generic.List<string>(runner.Players);
                _worldFailed = false;
                TxtPlayersCount.Text = names.Count + "/" + max + " 人";
                TxtPlayersList.Text = names.Count > 0 ? string.Join("、", names.ToArray()) : "暂无玩家在线";
                return;
            }

            /* Hosting an already-open game world: ask it directly. */
            WorldStatus status = await MinecraftQuery.QueryAsync(port, 3000);
            // The query can take up to 3 s, and hosting may stop meanwhile. This recheck keeps a
            // late result from overwriting the text ResetPlayers set.
            if (!_relay.Hosting) return;

            if (status.Ok)
            {
                _worldFailed = false;
                // A non-positive maximum shows as "?"; for example, 2 online with Max 0 gives
                // "2/?".
                TxtPlayersCount.Text = status.Online + "/" + (status.Max > 0 ? status.Max.ToString() : "?") + " 人";
                // Names are shown when the server lists them. Otherwise only the online count is
                // shown, or the empty message when nobody is on.
                if (status.Players.Count > 0) TxtPlayersList.Text = string.Join("、", status.Players.ToArray());
                else if (status.Online > 0) TxtPlayersList.Text = "共 " + status.Online + " 人在线（服务器没有公开名单）";
                else TxtPlayersList.Text = "暂无玩家在线";
            }
            else
            {
                TxtPlayersCount.Text = "—";
                TxtPlayersList.Text = "未检测到世界（可能已经在游戏里关闭了局域网世界）";
                // Only the first failure in a run is logged. Later ticks just keep the labels
                // showing that no world was found.
                if (!_worldFailed)
                {
                    _worldFailed = true;
                    AppendLog("读取玩家列表失败：" + (status.Error ?? "未知原因"));
                }
            }
        }

        void ResetPlayers()
        {
            // Clears the failure flag so the next session logs its first failure again.
            _playersTimer.Stop();
            _worldFailed = false;
            TxtPlayersCount.Text = "—";
            TxtPlayersList.Text = "创建联机后自动读取世界里的玩家";
        }

        // ---------- log ----------

        void Relay_Log(string message)
        {
            // Log may be raised off the UI thread. This re-posts the call onto the dispatcher and
            // returns, so AppendLog always runs on the UI thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action<string>(Relay_Log), message); return; }
            AppendLog(message);
        }

        void AppendLog(string message)
        {
            // Returns without writing when the log box does not exist.
            if (TxtLog == null) return;
            TxtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + "\r\n");
            TxtLog.ScrollToEnd();
        }

        // ---------- host ----------

        async void Host_Click(object sender, RoutedEventArgs e)
        {
            // The button toggles. When already hosting, it stops and restores the idle UI,
            // re-enabling the port and relay boxes.
            if (_relay.Hosting)
            {
                _relay.StopHost();
                TxtHostCode.Text = "------";
                TxtHostState.Text = "已停止联机。";
                BtnHost.Content = "创建联机";
                BtnHost.Style = (Style)FindResource("PrimaryButton");
                TxtGamePort.IsEnabled = true;
                UpdateRelayEnabled();
                ResetPlayers();
                AppendLog("已停止联机");
                return;
            }

            int port;
            // The port must parse and lie in 1–65535; otherwise a dialog is shown and the state is
            // left as it was.
            if (!int.TryParse(TxtGamePort.Text.Trim(), out port) || port <= 0 || port > 65535)
            {
                await AppDialog.AlertAsync(this, "端口不正确", "请填写游戏里「对局域网开放」时聊天栏显示的端口（1-65535）。", "知道了");
                return;
            }

            // Disabled for the whole attempt so a second click can't start a parallel host. The
            // finally block always re-enables it.
            BtnHost.IsEnabled = false;
            TxtHostState.Text = "正在检测端口 ...";
            try
            {
                // 1. Make sure something on port is actually a Minecraft world.
                WorldStatus world = await MinecraftQuery.QueryAsync(port, 2500);
                // No code is registered unless a Minecraft status query on the port succeeds
                // within 2.5 s.
                if (!world.Ok)
                {
                    TxtHostState.Text = "端口 " + port + " 不是我的世界世界。";
                    await AppDialog.AlertAsync(this, "端口不是我的世界世界",
                        "在 127.0.0.1:" + port + " 没有检测到 Minecraft 服务器。\n\n请先在游戏里「对局域网开放」，再填聊天栏显示的端口；独立服务端则填服务端端口（默认 25565）。\n\n" + world.Error, "知道了");
                    return;
                }
                AppendLog("已确认端口 " + port + "：Minecraft " + (world.Version ?? "服务端") + "，当前 " + world.Online + "/" + world.Max + " 人");

                /* A relay is listening on this machine: connect to it locally
                   instead of through the public address. Only when the
                   address is still the built-in default; a deliberately
                   chosen relay is honoured. */
                string relay = (TxtRelay.Text ?? "").Trim();
                if (relay.Equals(DefaultRelay, StringComparison.OrdinalIgnoreCase) &&
                    await IsLocalRelayListeningAsync(LocalRelayPort))
                {
                    relay = "127.0.0.1:" + LocalRelayPort;
                    AppendLog("本机中继 " + LocalRelayPort + " 已在线，房主直接走本地，少过一次隧道");
                }

                // 2. Register a code on the relay and bridge it to the port.
                TxtHostState.Text = "正在连接中继 ...";
                // A failure here or in the probe above lands in the catch. The UI then stays idle
                // with the error shown.
                await _relay.HostAsync(relay, port);

                // The code is read only after HostAsync completes, when the relay has assigned it.
                TxtHostCode.Text = _relay.Code;
                TxtHostState.Text = "联机已创建：把编号发给好友，并保持游戏世界开启。";
                BtnHost.Content = "停止联机";
                BtnHost.Style = (Style)FindResource("DangerButton");
                TxtGamePort.IsEnabled = false;
                UpdateRelayEnabled();
                _playersTimer.Start();
                // Refreshes at once so the list appears without waiting for the first 3 s tick.
                RefreshPlayersAsync();
            }
            catch (Exception ex)
            {
                TxtHostState.Text = "创建失败：" + ex.Message;
                await AppDialog.AlertAsync(this, "创建联机失败", ex.Message, "知道了");
            }
            finally
            {
                BtnHost.IsEnabled = true;
            }
        }

        async void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            // Empty until a host session has received a code.
            if (string.IsNullOrEmpty(_relay.Code))
            {
                await AppDialog.AlertAsync(this, "还没有编号", "请先点「创建联机」。", "知道了");
                return;
            }
            /* The clipboard can be held briefly by another program.
               Retry briefly before giving up. */
            if (TrySetClipboard(_relay.Code))
            {
                TxtHostState.Text = "已复制编号 " + _relay.Code;
                return;
            }
            await AppDialog.AlertAsync(this, "复制失败",
                "剪贴板正被其他程序占用，请稍后再点一次「复制」，或手动选中编号复制。", "知道了");
        }

        static bool TrySetClipboard(string text)
        {
            // Up to 8 attempts with an 80 ms sleep after each busy failure, so at most 640 ms of
            // blocking the calling thread.
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    // The second argument keeps the text on the clipboard after the application
                    // exits.
                    Clipboard.SetDataObject(text, true);
                    return true;
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    // CLIPBRD_E_CANT_OPEN: another program has the clipboard open.
                    if (ce.HResult != unchecked((int)0x800401D0)) return false;
                    Thread.Sleep(80);
                }
                catch { return false; }
            }
            // Reached only when every attempt hit the busy-clipboard error.
            return false;
        }

        // ---------- join ----------

        async void Join_Click(object sender, RoutedEventArgs e)
        {
            // Toggles like Host_Click: a running proxy is stopped and the code, port and relay
            // boxes are unlocked.
            if (_relay.Joining)
            {
                _relay.StopJoin();
                TxtJoinState.Text = "已停止代理。";
                BtnJoin.Content = "开始代理";
                BtnJoin.Style = (Style)FindResource("PrimaryButton");
                TxtJoinCode.IsEnabled = true;
                TxtLocalPort.IsEnabled = true;
                UpdateRelayEnabled();
                AppendLog("已停止代理");
                return;
            }

            // Upper-cased so a code typed in lower case still matches. After trimming it must be
            // exactly 6 characters.
            string code = (TxtJoinCode.Text ?? "").Trim().ToUpperInvariant();
            if (code.Length != 6)
            {
                await AppDialog.AlertAsync(this, "编号不正确", "联机编号是 6 位字母 / 数字，请向房主确认。", "知道了");
                return;
            }

            int port;
            if (!int.TryParse(TxtLocalPort.Text.Trim(), out port) || port <= 0 || port > 65535)
            {
                await AppDialog.AlertAsync(this, "端口不正确", "本机代理端口需要是 1-65535 之间的数字，默认 25565。", "知道了");
                return;
            }

            /* Validate against the relay before starting the proxy: a typo'd or
               already-closed code otherwise only surfaces as a vague
               disconnect when the player joins in-game. */
            BtnJoin.IsEnabled = false;
            TxtJoinState.Text = "正在校验编号 ...";
            // If the check fails, the catch re-enables the button itself, because its return skips
            // the later re-enable.
            try { await _relay.CheckCodeAsync(code, TxtRelay.Text); AppendLog("编号 " + code + " 校验通过"); }
            catch (Exception ex)
            {
                TxtJoinState.Text = "编号不可用：" + ex.Message;
                BtnJoin.IsEnabled = true;
                await AppDialog.AlertAsync(this, "编号不存在或已失效",
                    "中继上没有找到编号 " + code + "。\n\n" + ex.Message + "\n\n请确认房主已经点了「创建联机」，并且编号没有抄错。", "知道了");
                return;
            }
            BtnJoin.IsEnabled = true;

            try
            {
                // On success the normalised code is written back, so the locked box shows the code
                // actually used.
                _relay.Join(code, TxtRelay.Text, port);
                TxtJoinCode.Text = code;
                TxtJoinState.Text = "代理已启动：在游戏「直接连接」里填 127.0.0.1:" + port + " 即可进入好友的世界。";
                BtnJoin.Content = "停止代理";
                BtnJoin.Style = (Style)FindResource("DangerButton");
                TxtJoinCode.IsEnabled = false;
                TxtLocalPort.IsEnabled = false;
                UpdateRelayEnabled();
            }
            catch (Exception ex)
            {
                TxtJoinState.Text = "启动失败：" + ex.Message;
                await AppDialog.AlertAsync(this, "启动代理失败", ex.Message, "知道了");
                // Relay box enablement is recomputed from the relay's flags after the failure.
                UpdateRelayEnabled();
            }
        }

        // ---------- misc ----------

        void TrustCert_Click(object sender, RoutedEventArgs e)
        {
            // Applies at once to the static relay flag and, when a store is loaded, saves the
            // choice.
            bool on = ChkTrustCert.IsChecked == true;
            MultiplayerRelay.TrustSelfSignedRelay = on;
            if (ServerStore.Current != null)              // remembered across restarts
            {
                ServerStore.Current.TrustSelfSignedRelay = on;
                ServerStore.Save();
            }
            AppendLog(on ? "已开启：接受自签名证书" : "已关闭：只连接证书受信任的中继");
        }

        /* Checks whether a relay accepts connections on this machine,
           giving up after 0.8 s. */
        static async Task<bool> IsLocalRelayListeningAsync(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    Task connect = client.ConnectAsync(System.Net.IPAddress.Loopback, port);
                    // Whichever task finishes first wins. If the 800 ms delay does, the probe
                    // reports false and the client is disposed on leaving the using block.
                    if (!ReferenceEquals(await Task.WhenAny(connect, Task.Delay(800)), connect)) return false;
                    return client.Connected;
                }
            }
            catch { return false; }
        }

        void UpdateRelayEnabled()
        {
            // The relay address can be edited only while neither hosting nor joining, so a running
            // session never has its address changed under it.
            TxtRelay.IsEnabled = !_relay.Hosting && !_relay.Joining;
        }
    }
}
