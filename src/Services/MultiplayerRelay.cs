/*
 * Tunnels game TCP connections through a TLS relay. A host sends HOST on a control connection,
 * receives a code, and opens one DATA tunnel to its local game port for every CONNECT line the
 * relay sends. A joiner listens on loopback and turns each accepted connection into a JOIN tunnel.
 * The host and join sides each keep a cancellation source and a list of open disposables guarded
 * by _gate. Track adds to those lists, and the Stop methods cancel the source and dispose
 * everything in the list. Every tunnel follows the same order: connect, send one control line,
 * read one reply, then pipe raw bytes both ways.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ELTARO.Services
{
    /// <summary>
    /// 通过中继按编号联机。中继地址写作 "主机:端口"，所有连接都是 TLS（SslStream）；
    /// 证书校验失败时只有在 TrustSelfSignedRelay 打开时才接受（自签名的中继）。
    ///
    /// 协议：每条控制消息是一行 UTF-8 文本（以 \n 结尾），回应 OK 之后连接上只传原始字节。
    ///   房主控制连接：  → HOST              ← CODE &lt;六位编号&gt;
    ///                   ← CONNECT &lt;会话&gt;   （有好友加入；可多次）
    ///   房主数据连接：  → DATA &lt;会话&gt;      ← OK，之后与该好友的连接双向转发
    ///   校验编号：      → CHECK &lt;编号&gt;      ← OK 或 ERR &lt;原因&gt;，随后关闭
    ///   好友连接：      → JOIN &lt;编号&gt;       ← OK（房主的数据连接已到）或 ERR &lt;原因&gt;，
    ///                   OK 之后与房主的数据连接双向转发
    /// 房主把每个数据连接接到 127.0.0.1:游戏端口；好友在 127.0.0.1:本地端口 监听，每个接入的连接走一条 JOIN。
    /// </summary>
    public class MultiplayerRelay : IDisposable
    {
        /// <summary>
        /// Static, so it applies to every relay connection from any instance; the certificate
        /// callback in ConnectAsync reads it on each handshake.
        /// </summary>
        public static bool TrustSelfSignedRelay { get; set; }

        /// <summary>
        /// Guards both open lists, both cancellation sources and the Hosting, Joining and Code
        /// updates, so a Stop and a Track never interleave.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>
        /// Everything StopHost must close: the control stream plus each DATA tunnel's local client
        /// and relay stream; _joinOpen holds the listener and the JOIN tunnels the same way.
        /// </summary>
        readonly List<IDisposable> _hostOpen = new List<IDisposable>();
        readonly List<IDisposable> _joinOpen = new List<IDisposable>();
        CancellationTokenSource _hostCts, _joinCts;

        public bool Hosting { get; private set; }
        public bool Joining { get; private set; }
        public string Code { get; private set; }
        public event Action<string> Log;

        void Say(string message) { Log?.Invoke(message); }

        // ---------- 房主 ----------

        public async Task HostAsync(string relay, int gamePort)
        {
            // A call made while hosting is rejected; a failed call never sets Hosting, so it can
            // be retried.
            if (Hosting) throw new InvalidOperationException("已经在联机中。");
            Say("正在连接中继 " + relay + " ...");
            var control = await ConnectAsync(relay).ConfigureAwait(false);
            try
            {
                await WriteLineAsync(control, "HOST").ConfigureAwait(false);
                string answer = await ReadLineAsync(control).ConfigureAwait(false);
                // Any reply but CODE, including null for a closed connection, aborts here and the
                // catch below disposes the control stream.
                if (answer == null || !answer.StartsWith("CODE ")) throw new IOException("中继拒绝了联机请求：" + (answer ?? "连接已关闭"));
                var cts = new CancellationTokenSource();
                lock (_gate)
                {
                    _hostCts = cts;
                    _hostOpen.Add(control);
                    // For the reply "CODE 123456", Substring(5) skips "CODE " and leaves "123456".
                    Code = answer.Substring(5).Trim();
                    Hosting = true;
                }
                Say("联机编号 " + Code + " 已创建，转发到本机端口 " + gamePort);
                // Not awaited: HostAsync returns once the code exists, and the loop keeps reading
                // CONNECT lines until the control connection ends.
                _ = HostLoopAsync(control, relay, gamePort, cts.Token);
            }
            catch
            {
                control.Dispose();
                throw;
            }
        }

        async Task HostLoopAsync(SslStream control, string relay, int gamePort, CancellationToken ct)
        {
            try
            {
                string line;
                while ((line = await ReadLineAsync(control).ConfigureAwait(false)) != null)
                    if (line.StartsWith("CONNECT "))
                    {
                        // For "CONNECT abc", Substring(8) drops "CONNECT " and the tunnel sends
                        // "DATA abc"; the fresh TcpClient is connected to the game port inside
                        // TunnelAsync.
                        _ = TunnelAsync(new TcpClient(), gamePort, relay, "DATA " + line.Substring(8).Trim(), _hostOpen, "好友已通过中继连入", "接入好友失败：", ct);
                    }
            }
            catch { }
            // StopHost cancels before disposing the control stream, so a loop ended by a requested
            // stop exits quietly; only a relay-side disconnect reaches the cleanup and message
            // below.
            if (ct.IsCancellationRequested) return;
            StopHost();
            Say("与中继的连接已断开，联机已停止。");
        }

        public void StopHost()
        {
            lock (_gate)
            {
                // Cancels first so tunnels being torn down see the token and skip their failure
                // messages.
                Close(_hostCts, _hostOpen);
                _hostCts = null;
                Hosting = false;
                Code = null;
            }
        }

        // ---------- 好友 ----------

        /// <summary>中继上没有该编号时抛出异常。</summary>
        public async Task CheckCodeAsync(string code, string relay)
        {
            using (var conn = await ConnectAsync(relay).ConfigureAwait(false))
            {
                await WriteLineAsync(conn, "CHECK " + code).ConfigureAwait(false);
                string answer = await ReadLineAsync(conn).ConfigureAwait(false);
                // Any reply other than exactly OK, including null for a closed connection, becomes
                // an exception carrying the relay's reason.
                if (answer != "OK") throw new InvalidOperationException(Reason(answer));
            }
        }

        public void Join(string code, string relay, int localPort)
        {
            if (Joining) throw new InvalidOperationException("已经在代理中。");
            string relayHost; int relayPort;
            // Validates the relay address before binding the port, so a malformed address fails
            // without leaving a listener open.
            ParseRelay(relay, out relayHost, out relayPort);
            var listener = new TcpListener(IPAddress.Loopback, localPort);
            // Binds only to loopback; if Start throws, no state has been changed yet.
            listener.Start();
            var cts = new CancellationTokenSource();
            lock (_gate)
            {
                _joinCts = cts;
                // Wrapped in Stopper so Close can stop the listener through the same IDisposable
                // list as the tunnels.
                _joinOpen.Add(new Stopper(listener));
                Joining = true;
            }
            Say("本机代理已在 127.0.0.1:" + localPort + " 监听，编号 " + code);
            _ = AcceptLoopAsync(listener, code, relay, cts.Token);
        }

        async Task AcceptLoopAsync(TcpListener listener, string code, string relay, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                // StopJoin stops the listener, which makes the pending accept throw; that ends the
                // loop.
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }
                // A connectPort of 0 skips the loopback connect, because the accepted client is
                // already connected to the local game.
                _ = TunnelAsync(client, 0, relay, "JOIN " + code, _joinOpen, "已接通房主的世界", "连接房主失败：", ct);
            }
        }

        public void StopJoin()
        {
            lock (_gate)
            {
                Close(_joinCts, _joinOpen);
                _joinCts = null;
                Joining = false;
            }
        }

        public void Dispose()
        {
            StopHost();
            StopJoin();
        }

        // ---------- 连接与转发 ----------

        /// <summary>
        /// 把本机的一条连接经中继接通：connectPort 大于 0 时先连到 127.0.0.1 的该端口（房主一侧的游戏），
        /// 再向中继发 request，回应 OK 后双向转发，直到任一端关闭。
        /// </summary>
        async Task TunnelAsync(TcpClient local, int connectPort, string relay, string request, List<IDisposable> open, string connected, string failed, CancellationToken ct)
        {
            SslStream conn = null;
            try
            {
                // Registered before any await so that a stop arriving mid-handshake still disposes
                // it; if the token is already cancelled, Track disposes the item and throws, and
                // the catch stays silent.
                Track(open, local, ct);
                if (connectPort > 0) await local.ConnectAsync(IPAddress.Loopback, connectPort).ConfigureAwait(false);
                conn = await ConnectAsync(relay).ConfigureAwait(false);
                Track(open, conn, ct);
                await WriteLineAsync(conn, request).ConfigureAwait(false);
                string answer = await ReadLineAsync(conn).ConfigureAwait(false);
                if (answer != "OK") throw new IOException(Reason(answer));
                Say(connected);
                await PipeAsync(local.GetStream(), conn).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures caused by a requested stop are expected and not reported.
                if (!ct.IsCancellationRequested) Say(failed + ex.Message);
            }
            finally
            {
                local.Dispose();
                if (conn != null) conn.Dispose();
            }
        }

        static string Reason(string answer)
        {
            // "ERR no such code" yields "no such code"; null or any other reply yields the generic
            // no-response text.
            return answer != null && answer.StartsWith("ERR ") ? answer.Substring(4) : "中继没有回应。";
        }

        void Track(List<IDisposable> list, IDisposable item, CancellationToken ct)
        {
            lock (_gate)
            {
                // Checked under the same lock that Close runs in, so an item is either in the list
                // when Close runs or disposed here; no connection outlives a stop.
                if (ct.IsCancellationRequested) { item.Dispose(); throw new OperationCanceledException(); }
                list.Add(item);
            }
        }

        static void Close(CancellationTokenSource cts, List<IDisposable> open)
        {
            // Cancel comes before disposal so code woken by the closed streams can tell the
            // shutdown was requested.
            if (cts != null) cts.Cancel();
            foreach (var d in open) { try { d.Dispose(); } catch { } }
            // Cleared so a later host or join session starts with an empty list.
            open.Clear();
        }

        sealed class Stopper : IDisposable
        {
            readonly TcpListener _listener;
            public Stopper(TcpListener listener) { _listener = listener; }
            public void Dispose() { _listener.Stop(); }
        }

        static void ParseRelay(string relay, out string host, out int port)
        {
            string r = (relay ?? "").Trim();
            int colon = r.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(r.Substring(colon + 1), out port) || port <= 0 || port > 65535)
                throw new ArgumentException("中继地址应写成「主机:端口」，例如 127.0.0.1:62997。");
            host = r.Substring(0, colon);
        }

        static async Task<SslStream> ConnectAsync(string relay)
        {
            string host; int port;
            ParseRelay(relay, out host, out port);
            var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                // The callback accepts a certificate with no policy errors, or any certificate
                // when TrustSelfSignedRelay is set.
                var ssl = new SslStream(tcp.GetStream(), false, (s, cert, chain, errors) => errors == SslPolicyErrors.None || TrustSelfSignedRelay);
                // host is also the name the certificate is checked against.
                await ssl.AuthenticateAsClientAsync(host).ConfigureAwait(false);
                return ssl;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                tcp.Dispose();
                // Handshake failures are rewrapped as IOException with a hint about the
                // self-signed setting, keeping the inner exception.
                throw new IOException("中继的证书不受信任（可在设置中允许自签名证书）：" + ex.Message, ex);
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
        }

        internal static async Task WriteLineAsync(Stream s, string line)
        {
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            await s.WriteAsync(b, 0, b.Length).ConfigureAwait(false);
            // Flushed so the relay has the whole line before the caller waits for its reply.
            await s.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>逐字节读一行，不多读：这一行之后的字节留给转发。连接关闭时返回 null。</summary>
        internal static async Task<string> ReadLineAsync(Stream s)
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (true)
            {
                // Reading one byte at a time leaves everything after the newline in the stream for
                // PipeAsync. At end of stream, an empty buffer gives null and a partial line is
                // returned as is.
                if (await s.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                // A trailing carriage return is trimmed, so CRLF lines read the same as LF lines.
                if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                // Checked before adding, so up to 1025 bytes fit; a 1026th byte that is not a
                // newline throws.
                if (bytes.Count > 1024) throw new InvalidDataException("控制消息过长。");
                bytes.Add(one[0]);
            }
        }

        /// <summary>双向转发，任一方向结束就关闭两端。</summary>
        internal static async Task PipeAsync(Stream a, Stream b)
        {
            Task ab = a.CopyToAsync(b), ba = b.CopyToAsync(a);
            // Returns as soon as one direction finishes, by end of stream or by error; disposing
            // both streams then ends the other copy.
            try { await Task.WhenAny(ab, ba).ConfigureAwait(false); }
            finally
            {
                a.Dispose();
                b.Dispose();
            }
        }
    }
}
