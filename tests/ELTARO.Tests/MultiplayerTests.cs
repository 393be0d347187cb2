/*
 * Checks the multiplayer services against the stub server run through ServerHub. MinecraftQuery
 * reads the status of a live port and fails on a closed one. MultiplayerRelay hosts a world on a
 * local RelayServer, and a second MultiplayerRelay checks and joins it by code before both tear
 * down. Each test calls runner.Start, waits for IsReady before talking to the server, and stops it
 * in finally so a failed assertion leaves no java process running. TrustSelfSignedRelay is one
 * static flag shared by every relay in the process, so the last test sets it false and puts it
 * back afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ELTARO.Services;
using ELTARO.Stubs;
using Xunit;

namespace ELTARO.Tests
{
    /// <summary>The 联机 page's jobs: the status ping, and hosting and joining by code through the stand-in relay.</summary>
    public class MultiplayerTests
    {
        [Fact]
        public async Task QueryReadsStandInWorldAndFailsOnClosedPort()
        {
            var inst = RunServerTests.NewServer();
            var runner = ServerHub.Get(inst);
            runner.Start(inst);
            try
            {
                // A query sent before the server reports ready could find nothing listening, so
                // the test waits on IsReady first.
                await TestEnv.WaitUntil(() => runner.IsReady, "Done");
                using var player = RunServerTests.Login(inst.Port, "Steve");
                // The using keeps Steve's connection open, and waiting for one player means the
                // query below sees exactly one online.
                await TestEnv.WaitUntil(() => runner.Players.Count == 1, "Steve to join");

                var status = await MinecraftQuery.QueryAsync(inst.Port, 3000);
                Assert.True(status.Ok, status.Error);
                Assert.Equal("1.21.4", status.Version);
                Assert.Equal(1, status.Online);
                // Max is 5 because NewServer writes max-players=5 into server.properties.
                Assert.Equal(5, status.Max);
                Assert.Equal(new[] { "Steve" }, status.Players);
            }
            finally { await runner.StopAsync(5000); }

            // A port just released by FreePort has no listener, so the query comes back with Ok
            // false and an error message rather than throwing.
            var closed = await MinecraftQuery.QueryAsync(TestEnv.FreePort(), 2000);
            Assert.False(closed.Ok);
            Assert.StartsWith("无法读取世界状态", closed.Error);
        }

        [Fact]
        public async Task FriendReachesHostWorldThroughRelayByCode()
        {
            var inst = RunServerTests.NewServer();
            var runner = ServerHub.Get(inst);
            // Port 0 lets the OS choose, and relayServer.Port reads the chosen port back.
            using var relayServer = new RelayServer(IPAddress.Loopback, 0);
            relayServer.Start();
            string relay = "127.0.0.1:" + relayServer.Port;
            // The local relay's certificate is self-signed, so without this flag HostAsync is
            // refused, as the last test shows.
            MultiplayerRelay.TrustSelfSignedRelay = true;
            var host = new MultiplayerRelay();
            var friend = new MultiplayerRelay();
            var log = new ConcurrentQueue<string>();
            host.Log += log.Enqueue;
            runner.Start(inst);
            try
            {
                await TestEnv.WaitUntil(() => runner.IsReady, "Done");
                await host.HostAsync(relay, inst.Port);
                Assert.True(host.Hosting);
                Assert.Matches("^[A-Z0-9]{6}$", host.Code);

                await friend.CheckCodeAsync(host.Code, relay);
                // Picks a code guaranteed to differ from the real one: if the host got AAAAAA,
                // BBBBBB is tried instead.
                var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => friend.CheckCodeAsync(host.Code == "AAAAAA" ? "BBBBBB" : "AAAAAA", relay));
                Assert.Contains("编号不存在", wrong.Message);

                int localPort = TestEnv.FreePort();
                // Join listens on localPort and carries traffic through the relay to the host, so
                // querying localPort reaches the hosted world.
                friend.Join(host.Code, relay, localPort);
                Assert.True(friend.Joining);
                var status = await MinecraftQuery.QueryAsync(localPort, 5000);
                Assert.True(status.Ok, status.Error);
                Assert.Equal("1.21.4", status.Version);
                // The host's Log event reports the friend's arrival, which the query above caused.
                Assert.Contains("好友已通过中继连入", log);

                friend.StopJoin();
                // After StopJoin nothing listens on localPort any more.
                Assert.False((await MinecraftQuery.QueryAsync(localPort, 2000)).Ok);
                string code = host.Code;
                host.StopHost();
                Assert.Null(host.Code);
                // The relay may drop the code only after StopHost returns, so the test polls until
                // checking the saved code throws instead of asserting at once.
                await TestEnv.WaitUntil(() => Throws(() => friend.CheckCodeAsync(code, relay).Wait()), "the relay to forget the code");
            }
            finally
            {
                host.Dispose();
                friend.Dispose();
                await runner.StopAsync(5000);
            }
        }

        /// <summary>
        /// Any exception, including the AggregateException that Task.Wait raises, counts as true.
        /// </summary>
        static bool Throws(Action a) { try { a(); return false; } catch { return true; } }

        [Fact]
        public async Task SelfSignedRelayIsRefusedWhenNotTrusted()
        {
            using var relayServer = new RelayServer(IPAddress.Loopback, 0);
            relayServer.Start();
            // The flag is static and shared, so it is turned off for this test only and restored
            // to true in finally, the value the other tests expect.
            MultiplayerRelay.TrustSelfSignedRelay = false;
            try
            {
                var ex = await Assert.ThrowsAsync<IOException>(() => new MultiplayerRelay().HostAsync("127.0.0.1:" + relayServer.Port, 25565));
                Assert.Contains("证书不受信任", ex.Message);
            }
            finally { MultiplayerRelay.TrustSelfSignedRelay = true; }
        }
    }
}
