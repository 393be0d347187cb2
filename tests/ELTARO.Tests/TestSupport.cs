/*
 * Shared helpers for the tests: a fake HTTP handler for outside hosts, a small loopback file
 * server with byte ranges, and TestEnv for temporary folders, free ports, zips, compiling the stub
 * jar with the JDK, and polling. The assembly attribute turns off xUnit's parallel runs, because
 * tests replace process-wide state such as Web's clients, ServerStore's settings and
 * TrustSelfSignedRelay. TestEnv.Init has to run before anything reads settings, which is why
 * FakeWeb.Install and RunServerTests.NewServer both call it first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELTARO.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELTARO.Tests
{
    /// <summary>
    /// Answers the fixed outside hosts from test data (404 for anything else); requests to this
    /// machine go through the real network stack. Installed as both of Web's clients.
    /// </summary>
    sealed class FakeWeb : DelegatingHandler
    {
        /// <summary>
        /// Keys are Uri.AbsoluteUri, so route URLs and request URLs are compared in the same
        /// normalised form.
        /// </summary>
        readonly Dictionary<string, byte[]> _routes = new Dictionary<string, byte[]>();
        /// <summary>
        /// Records every URL requested, loopback ones included, under its own lock because requests
        /// can arrive from several threads at once.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        /// <summary>
        /// The inner HttpClientHandler is what carries loopback requests over the real network.
        /// </summary>
        FakeWeb() : base(new HttpClientHandler()) { }

        public static FakeWeb Install()
        {
            TestEnv.Init();
            var fake = new FakeWeb();
            // disposeHandler is false because both clients share one handler, and disposing either
            // client must not dispose it.
            Web.Client = new HttpClient(fake, false);
            Web.DownloadClient = new HttpClient(fake, false);
            return fake;
        }

        public FakeWeb Route(string url, string text) => Route(url, Encoding.UTF8.GetBytes(text));

        public FakeWeb Route(string url, byte[] body)
        {
            _routes[new Uri(url).AbsoluteUri] = body;
            return this;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            lock (Requests) Requests.Add(request.RequestUri.AbsoluteUri);
            // Requests to this machine, such as those to LocalHttp, skip the routes entirely.
            if (request.RequestUri.IsLoopback) return base.SendAsync(request, ct);
            var resp = new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new ByteArrayContent(new byte[0]) };
            if (_routes.TryGetValue(request.RequestUri.AbsoluteUri, out var body))
                resp = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(request.Method == HttpMethod.Head ? new byte[0] : body) };
            return Task.FromResult(resp);
        }
    }

    /// <summary>A file server on 127.0.0.1 that honours HEAD and single byte ranges.</summary>
    sealed class LocalHttp : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Counts only requests served as ranges. Answer runs on pool threads, so the count is
        /// bumped with Interlocked.
        /// </summary>
        public int RangeRequests;
        /// <summary>Answers ranged GETs with the whole file and 200, as some servers do.</summary>
        public bool IgnoreRanges;
        public string Prefix { get; }

        public LocalHttp()
        {
            Prefix = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            // The accept loop runs in the background until Dispose stops the listener;
            // GetContextAsync then throws and the loop returns.
            Task.Run(LoopAsync);
        }

        public string Serve(string name, byte[] body)
        {
            Files[name] = body;
            return Prefix + name;
        }

        async Task LoopAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Each request is answered on its own task, so a slow transfer does not hold up
                // the next accept.
                _ = Task.Run(() => Answer(ctx));
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            try
            {
                // The request path without its leading slash is the name given to Serve. An
                // unknown name gets 404, and finally still closes the response.
                if (!Files.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out var body)) { resp.StatusCode = 404; return; }
                resp.AddHeader("Accept-Ranges", "bytes");
                // Without a usable Range header the whole file is sent: start 0, end at the last
                // index.
                long start = 0, end = body.Length - 1;
                string range = ctx.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=") && !IgnoreRanges)
                {
                    Interlocked.Increment(ref RangeRequests);
                    // Only bytes=start-end and bytes=start- are handled. For example, a 1000-byte
                    // file asked for bytes=200-5000 gives start 200, end clamped to 999,
                    // Content-Range bytes 200-999/1000 and a length of 800.
                    var parts = range.Substring(6).Split('-');
                    start = long.Parse(parts[0]);
                    if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1]));
                    resp.StatusCode = 206;
                    resp.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + body.Length);
                }
                // HEAD still reports the length a GET would have sent, but writes no body.
                resp.ContentLength64 = end - start + 1;
                if (ctx.Request.HttpMethod != "HEAD") resp.OutputStream.Write(body, (int)start, (int)(end - start + 1));
            }
            catch { }
            finally { try { resp.Close(); } catch { } }
        }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }

    static class TestEnv
    {
        /// <summary>
        /// Makes Init run once per process, because the settings folder must be redirected before
        /// ServerStore.Load reads it.
        /// </summary>
        static bool _done;

        /// <summary>Points the settings folder at a temporary one, so no test touches the user's settings.</summary>
        public static void Init()
        {
            if (_done) return;
            _done = true;
            // XDG_CONFIG_HOME is set to a fresh temporary folder, so the Load that follows starts
            // from empty settings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());
            ServerStore.Load();
        }

        public static string NewDir()
        {
            // A GUID in the name keeps every directory unique across tests and runs.
            string dir = Path.Combine(Path.GetTempPath(), "eltaro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, which is read back before the listener
            // stops and is then handed to the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/ not found above the test folder");
        }

        /// <summary>A zip (or jar) with the given text entries.</summary>
        public static byte[] Zip(params (string name, string text)[] entries)
        {
            var ms = new MemoryStream();
            // leaveOpen is true so ms outlives the archive. The archive must be disposed before
            // ToArray so its central directory gets written.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var (name, text) in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
            return ms.ToArray();
        }

        /// <summary>
        /// Lazy builds the jar once per process no matter how many tests ask; each server then
        /// copies it into its own folder.
        /// </summary>
        static readonly Lazy<string> StubJar = new Lazy<string>(() =>
            CompileJar("MinecraftServer", File.ReadAllText(Path.Combine(RepoRoot(), "stubs", "minecraft-server", "MinecraftServer.java"))));

        /// <summary>The stand-in Minecraft server of stubs/minecraft-server, built once with the machine's JDK.</summary>
        public static string MinecraftStubJar() => StubJar.Value;

        /// <summary>Compiles one Java class into a runnable jar with javac and jar.</summary>
        public static string CompileJar(string mainClass, string source)
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, mainClass + ".java"), source);
            // javac writes classes into out/, and jar with cfe records the main class so java -jar
            // can run the result.
            Run("javac", "-d out " + mainClass + ".java", dir);
            Run("jar", "cfe " + mainClass + ".jar " + mainClass + " -C out .", dir);
            return Path.Combine(dir, mainClass + ".jar");
        }

        static void Run(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo(exe, args) { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            // Both streams are read to the end before waiting, and their combined text becomes the
            // error message if the tool exits nonzero.
            string err = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(exe + " failed: " + err);
        }

        /// <summary>
        /// Polls every 50 ms and returns as soon as the condition holds; if it still fails after
        /// timeoutMs (20 s by default), it throws TimeoutException naming what.
        /// </summary>
        public static async Task WaitUntil(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("timed out waiting for " + what);
                await Task.Delay(50);
            }
        }
    }
}
