// Stand-in for the multiplayer relay server, not the real service. It speaks the line protocol
// written at the top of src/Services/MultiplayerRelay.cs over TLS, with a self-signed certificate
// made at start, on the port it is given. Used by ELTARO's tests and for tries on one machine.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ELTARO.Services;

namespace ELTARO.Stubs
{
    public sealed class RelayServer : IDisposable
    {
        const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        readonly TcpListener _listener;
        readonly X509Certificate2 _cert = SelfSigned();
        readonly ConcurrentDictionary<string, SslStream> _hosts = new ConcurrentDictionary<string, SslStream>();
        readonly ConcurrentDictionary<string, TaskCompletionSource<SslStream>> _pending = new ConcurrentDictionary<string, TaskCompletionSource<SslStream>>();

        public RelayServer(IPAddress address, int port) { _listener = new TcpListener(address, port); }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            _ = AcceptLoopAsync();
        }

        static X509Certificate2 SelfSigned()
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=ELTARO stand-in relay", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                _ = HandleAsync(client);
            }
        }

        async Task HandleAsync(TcpClient client)
        {
            var ssl = new SslStream(client.GetStream());
            bool keep = false;
            try
            {
                await ssl.AuthenticateAsServerAsync(_cert);
                string line = await MultiplayerRelay.ReadLineAsync(ssl) ?? "";
                string arg = line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
                if (line == "HOST") await HostAsync(ssl);
                else if (line.StartsWith("CHECK ")) await MultiplayerRelay.WriteLineAsync(ssl, _hosts.ContainsKey(arg) ? "OK" : "ERR 编号不存在或房主已停止联机");
                else if (line.StartsWith("JOIN ")) await JoinAsync(ssl, arg);
                else if (line.StartsWith("DATA ") && _pending.TryRemove(arg, out var waiting)) keep = waiting.TrySetResult(ssl);
                else await MultiplayerRelay.WriteLineAsync(ssl, "ERR 无法识别的请求");
            }
            catch { }
            finally { if (!keep) { ssl.Dispose(); client.Dispose(); } }
        }

        async Task HostAsync(SslStream control)
        {
            string code;
            var random = new Random();
            do
            {
                var chars = new char[6];
                for (int i = 0; i < chars.Length; i++) chars[i] = CodeChars[random.Next(CodeChars.Length)];
                code = new string(chars);
            } while (!_hosts.TryAdd(code, control));
            try
            {
                await MultiplayerRelay.WriteLineAsync(control, "CODE " + code);
                while (await MultiplayerRelay.ReadLineAsync(control) != null) { }
            }
            finally { _hosts.TryRemove(code, out _); }
        }

        async Task JoinAsync(SslStream friend, string code)
        {
            if (!_hosts.TryGetValue(code, out var control))
            {
                await MultiplayerRelay.WriteLineAsync(friend, "ERR 编号不存在或房主已停止联机");
                return;
            }
            string session = Guid.NewGuid().ToString("N");
            var waiting = new TaskCompletionSource<SslStream>();
            _pending[session] = waiting;
            lock (control) MultiplayerRelay.WriteLineAsync(control, "CONNECT " + session).Wait();
            if (await Task.WhenAny(waiting.Task, Task.Delay(10000)) != waiting.Task)
            {
                _pending.TryRemove(session, out _);
                await MultiplayerRelay.WriteLineAsync(friend, "ERR 房主没有响应");
                return;
            }
            var data = waiting.Task.Result;
            await MultiplayerRelay.WriteLineAsync(data, "OK");
            await MultiplayerRelay.WriteLineAsync(friend, "OK");
            await MultiplayerRelay.PipeAsync(friend, data);
        }

        public void Dispose() => _listener.Stop();
    }
}
