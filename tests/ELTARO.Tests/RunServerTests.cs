/*
 * Drives the stub Minecraft server jar through ServerHub and ServerRunner: starting, console
 * commands, player tracking from the console output, stopping, crash handling and a missing jar.
 * NewServer builds a fresh directory with a copied jar, a free port and server.properties, and
 * MultiplayerTests uses it too. Login sends just enough of the handshake and login packets for the
 * server to report a join. ServerHub hands out one runner per instance, and every test ends with
 * StopAsync or Kill so no java process outlives it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ELTARO.Models;
using ELTARO.Services;
using Xunit;

namespace ELTARO.Tests
{
    /// <summary>Runs the stand-in Minecraft server of stubs/ through ServerHub and ServerRunner.</summary>
    public class RunServerTests
    {
        /// <summary>
        /// Each call gets its own directory and port, so servers from different tests never share
        /// files or sockets; TestEnv.Init runs first so settings go to the temporary folder.
        /// </summary>
        internal static ServerInstance NewServer(bool autoRestart = false)
        {
            TestEnv.Init();
            string dir = TestEnv.NewDir();
            string jar = Path.Combine(dir, "server.jar");
            File.Copy(TestEnv.MinecraftStubJar(), jar);
            var inst = new ServerInstance { Name = "stub", Directory = dir, JarPath = jar, JavaPath = "java", MinMemoryMb = 32, MaxMemoryMb = 128, Port = TestEnv.FreePort(), AutoRestart = autoRestart };
            // server-port must equal inst.Port for the runner and the queries to meet, and
            // max-players=5 is what the list answer and Max are checked against.
            File.WriteAllText(inst.PropertiesPath, "server-port=" + inst.Port + "\nmax-players=5\nmotd=替身\n");
            return inst;
        }

        /// <summary>Opens a login connection (handshake with next state 2, then Login Start) as a player would.</summary>
        public static TcpClient Login(int port, string name)
        {
            var client = new TcpClient("127.0.0.1", port);
            var s = client.GetStream();
            // The handshake is packet id 0 with a VarInt protocol number, the host string, the
            // port as two big-endian bytes (25565 gives 0x63, 0xDD) and next state 2 for login.
            s.Write(Packet(0, VarInt(769), Str("127.0.0.1"), new byte[] { (byte)(port >> 8), (byte)port }, VarInt(2)));
            // Login Start is also id 0 and carries only the name. Nothing is read back; the player
            // stays joined while the returned client is open.
            s.Write(Packet(0, Str(name)));
            return client;
        }

        /// <summary>
        /// VarInt stores seven bits per byte, lowest group first, with the high bit set while more
        /// bytes follow. For example, 300 becomes 0xAC (44 with the flag) and then 0x02.
        /// </summary>
        static byte[] VarInt(int v)
        {
            var b = new List<byte>();
            do { byte x = (byte)(v & 0x7F); v >>= 7; if (v != 0) x |= 0x80; b.Add(x); } while (v != 0);
            return b.ToArray();
        }

        /// <summary>
        /// A string is its UTF-8 byte count as a VarInt followed by the bytes, so a Chinese name
        /// counts its bytes, not its characters.
        /// </summary>
        static byte[] Str(string s) { var b = Encoding.UTF8.GetBytes(s); return VarInt(b.Length).Concat(b).ToArray(); }

        /// <summary>
        /// The frame is a VarInt length of the id plus the body, then those bytes. For example,
        /// Packet(0, VarInt(2)) gives 02 00 02.
        /// </summary>
        static byte[] Packet(int id, params byte[][] parts)
        {
            var body = VarInt(id).Concat(parts.SelectMany(p => p)).ToArray();
            return VarInt(body.Length).Concat(body).ToArray();
        }

        /// <summary>Ends the server's java process from outside, as a crash would.</summary>
        static void KillFromOutside(ServerInstance inst)
        {
            // Numeric entries under /proc are process ids. Any process whose command line contains
            // this test's jar path is killed, and the path is unique per test directory. Entries
            // that vanish or cannot be read are skipped by the catch.
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                string cmd;
                try { cmd = File.ReadAllText(Path.Combine(dir, "cmdline")); } catch { continue; }
                if (cmd.Contains(inst.JarPath)) Process.GetProcessById(pid).Kill();
            }
        }

        [Fact]
        public async Task StartsSendsCommandsFollowsPlayersAndStops()
        {
            var inst = NewServer();
            // The console in GBK both ways, as on a Chinese Windows.
            inst.OutputEncoding = inst.InputEncoding = "GBK";
            // These JVM flags make the server write GBK as well, matching the OutputEncoding the
            // runner decodes with.
            inst.JvmArgs = "-Dfile.encoding=GBK -Dstdout.encoding=GBK -Dsun.stdout.encoding=GBK";
            var runner = ServerHub.Get(inst);
            // The same instance always yields the same runner, so handlers attached here see
            // everything Start does.
            Assert.Same(runner, ServerHub.Get(inst));
            var output = new ConcurrentQueue<string>();
            var running = new ConcurrentQueue<bool>();
            var playerEvents = new ConcurrentQueue<string>();
            runner.OutputReceived += output.Enqueue;
            runner.RunningChanged += running.Enqueue;
            runner.PlayersChanged += playerEvents.Enqueue;

            runner.Start(inst);
            try
            {
                Assert.True(ServerHub.IsRunning(inst));
                Assert.Same(runner, ServerHub.FindRunning(inst.Port));
                // Start stamps LastRunUtc, and the one-minute window allows for a slow machine.
                Assert.True(inst.LastRunUtc > DateTime.UtcNow.AddMinutes(-1));
                await TestEnv.WaitUntil(() => runner.IsReady, "Done");

                runner.SendCommand("list");
                await TestEnv.WaitUntil(() => output.Any(l => l.Contains("There are 0 of a max of 5 players online")), "the list answer");
                // Buffer is written by the runner's output handling, so it is read under a lock on
                // itself.
                lock (runner.Buffer) Assert.Contains(runner.Buffer, l => l.Contains("There are 0 of a max of 5"));

                using (Login(inst.Port, "Steve"))
                {
                    await TestEnv.WaitUntil(() => runner.Players.Contains("Steve"), "Steve to join");
                    Assert.Contains("Steve", playerEvents);
                }
                // Disposing the login connection ends the session, and the runner must notice the
                // leave in the output.
                await TestEnv.WaitUntil(() => runner.Players.Count == 0, "Steve to leave");

                // A Chinese name reaches Players only when the GBK output is decoded as GBK.
                using var again = Login(inst.Port, "阿莱克斯");
                await TestEnv.WaitUntil(() => runner.Players.Contains("阿莱克斯"), "阿莱克斯 to join");
                await runner.StopAsync(10000);
                Assert.False(runner.IsRunning);
                Assert.False(runner.IsReady);
                Assert.Empty(runner.Players);
                // RunningChanged fires exactly twice: true on start and false on stop, with
                // nothing in between.
                Assert.Equal(new[] { true, false }, running);
                Assert.Contains(output, l => l.Contains("Stopping the server"));
                // Once stopped, the port no longer maps to a running server.
                Assert.Null(ServerHub.FindRunning(inst.Port));
            }
            finally { runner.Kill(); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task CrashRestartsOnlyWithAutoRestart(bool autoRestart)
        {
            var inst = NewServer(autoRestart);
            var runner = ServerHub.Get(inst);
            int restarting = 0;
            runner.AutoRestarting += () => restarting++;
            runner.Start(inst);
            try
            {
                await TestEnv.WaitUntil(() => runner.IsReady, "Done");
                // The process dies without the runner asking, so the runner has to detect the exit
                // on its own.
                KillFromOutside(inst);
                await TestEnv.WaitUntil(() => !runner.IsRunning, "the crash to be seen");
                // A restart comes about 3 s after the crash.
                if (autoRestart) await TestEnv.WaitUntil(() => runner.IsReady, "Done after the restart");
                else await Task.Delay(4500);
                // With the flag on there is exactly one AutoRestarting event. With it off, 4.5 s
                // is past the roughly 3 s delay, so a wrong restart would already have shown.
                Assert.Equal(autoRestart ? 1 : 0, restarting);
                Assert.Equal(autoRestart, runner.IsRunning);
            }
            finally { await runner.StopAsync(5000); }
        }

        [Fact]
        public void StartWithoutJarFails()
        {
            var inst = NewServer();
            File.Delete(inst.JarPath);
            // Start checks for the jar before launching, throws InvalidOperationException, and
            // leaves nothing registered as running.
            var ex = Assert.Throws<InvalidOperationException>(() => ServerHub.Get(inst).Start(inst));
            Assert.StartsWith("找不到服务端 jar 文件", ex.Message);
            Assert.False(ServerHub.IsRunning(inst));
        }
    }
}
