using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>
    /// 运行一个服务器进程：收集输出（Buffer 最多保留 3000 行）、识别启动完成与玩家进出、发送指令、
    /// 停止 / 强制结束，以及崩溃后按设置自动重启。事件可能在后台线程触发。
    /// </summary>
    public class ServerRunner
    {
        const int MaxLines = 3000;
        const int RestartDelayMs = 3000;
        static readonly Regex DoneRe = new Regex(@"Done\s*\([\d.,]+s\)!", RegexOptions.Compiled);
        static readonly Regex JoinRe = new Regex(@"\]:\s*([^\s<>\[\]]+) joined the game\s*$", RegexOptions.Compiled);
        static readonly Regex LeftRe = new Regex(@"\]:\s*([^\s<>\[\]]+) left the game\s*$", RegexOptions.Compiled);

        Process _process;
        StreamWriter _input;
        bool _stopRequested;
        TaskCompletionSource<bool> _exited = new TaskCompletionSource<bool>();

        static ServerRunner()
        {
#if !NETFRAMEWORK
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif
        }

        public ServerRunner(ServerInstance inst) { Instance = inst; }

        public ServerInstance Instance { get; private set; }
        /// <summary>最近的输出行；读取时请 lock (Buffer)。</summary>
        public List<string> Buffer { get; } = new List<string>();
        public List<string> Players { get; } = new List<string>();
        public bool IsRunning { get { return _process != null; } }
        public bool IsReady { get; private set; }
        public DateTime StartedAt { get; private set; }

        public event Action<bool> RunningChanged;
        public event Action AutoRestarting;
        public event Action<string> OutputReceived;
        public event Action<string> PlayersChanged;

        public void Start(ServerInstance inst)
        {
            if (IsRunning) return;
            if (!inst.JarExists)
                throw new InvalidOperationException(inst.Mode == LaunchMode.ArgsFile
                    ? "找不到启动参数文件：" + inst.ArgsFilePath + "\n请在「高级」中重新安装或更换核心。"
                    : "找不到服务端 jar 文件：" + inst.JarPath + "\n请在「高级」中更换核心或重新导入。");
            Instance = inst;
            Encoding output = EncodingOf(inst.OutputEncoding);
            var psi = new ProcessStartInfo(inst.JavaPath, inst.BuildCommandLine())
            {
                WorkingDirectory = inst.Directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = output,
                StandardErrorEncoding = output
            };
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += (s, e) => { if (e.Data != null) OnLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) OnLine(e.Data); };
            p.Exited += (s, e) => OnExited(p);

            _stopRequested = false;
            IsReady = false;
            lock (Players) Players.Clear();
            _exited = new TaskCompletionSource<bool>();
            p.Start();
            _input = new StreamWriter(p.StandardInput.BaseStream, EncodingOf(inst.InputEncoding)) { AutoFlush = true };
            _process = p;
            StartedAt = DateTime.UtcNow;
            inst.LastRunUtc = StartedAt;
            try { ServerStore.AddOrUpdate(inst); } catch { }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            RunningChanged?.Invoke(true);
        }

        /// <summary>"UTF-8" 不带 BOM；其它名称（如 GBK）按系统编码表取得，取不到时退回 UTF-8。</summary>
        static Encoding EncodingOf(string name)
        {
            if (!string.IsNullOrEmpty(name) && !name.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
            {
                try { return Encoding.GetEncoding(name); } catch { }
            }
            return new UTF8Encoding(false);
        }

        void OnLine(string line)
        {
            lock (Buffer)
            {
                Buffer.Add(line);
                if (Buffer.Count > MaxLines) Buffer.RemoveRange(0, Buffer.Count - MaxLines);
            }
            if (!IsReady && DoneRe.IsMatch(line)) IsReady = true;
            Match m = JoinRe.Match(line);
            if (m.Success)
            {
                lock (Players) if (!Players.Contains(m.Groups[1].Value)) Players.Add(m.Groups[1].Value);
                PlayersChanged?.Invoke(m.Groups[1].Value);
            }
            else if ((m = LeftRe.Match(line)).Success)
            {
                lock (Players) Players.Remove(m.Groups[1].Value);
                PlayersChanged?.Invoke(m.Groups[1].Value);
            }
            OutputReceived?.Invoke(line);
        }

        void OnExited(Process p)
        {
            if (p != _process) return;
            // 等输出读完，确保最后几行也进入缓冲
            try { p.WaitForExit(); } catch { }
            int code;
            try { code = p.ExitCode; } catch { code = -1; }
            bool wanted = _stopRequested;
            _process = null;
            _input = null;
            IsReady = false;
            bool hadPlayers;
            lock (Players) { hadPlayers = Players.Count > 0; Players.Clear(); }
            if (hadPlayers) PlayersChanged?.Invoke(null);
            p.Dispose();
            RunningChanged?.Invoke(false);
            _exited.TrySetResult(true);

            if (wanted || code == 0 || Instance == null || !Instance.AutoRestart) return;
            AutoRestarting?.Invoke();
            Task.Delay(RestartDelayMs).ContinueWith(_ =>
            {
                try { Start(Instance); }
                catch (Exception ex) { OnLine("自动重启失败：" + ex.Message); }
            });
        }

        public void SendCommand(string command)
        {
            var input = _input;
            if (input == null) throw new InvalidOperationException("服务器未运行。");
            input.WriteLine(command);
        }

        public void ClearBuffer()
        {
            lock (Buffer) Buffer.Clear();
        }

        /// <summary>发送 stop 并等待退出，超过 timeoutMs 仍未退出则强制结束。</summary>
        public async Task StopAsync(int timeoutMs)
        {
            if (_process == null) return;
            Task exited = _exited.Task;
            _stopRequested = true;
            try { SendCommand("stop"); } catch { }
            if (await Task.WhenAny(exited, Task.Delay(timeoutMs)).ConfigureAwait(false) == exited) return;
            Kill();
            await Task.WhenAny(exited, Task.Delay(10000)).ConfigureAwait(false);
        }

        /// <summary>强制结束服务器进程及其子进程。</summary>
        public void Kill()
        {
            var p = _process;
            if (p == null) return;
            _stopRequested = true;
            try
            {
#if NETFRAMEWORK
                using (var tk = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + p.Id) { UseShellExecute = false, CreateNoWindow = true }))
                    tk.WaitForExit(5000);
                if (!p.HasExited) p.Kill();
#else
                p.Kill(true);
#endif
            }
            catch { }
        }
    }
}
