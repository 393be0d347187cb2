/*
 * Runs the server-creation paths end to end against canned HTTP routes and a local file server.
 * The Paper test lists versions and builds, downloads the jar, then writes server.properties, the
 * EULA and the store entry. The Forge tests run a small Java program compiled at test time, once
 * succeeding and once exiting with an error. Other tests cover a core change to Purpur, vanilla
 * plans with their mirror fallback, and Fabric and Leaves builds. SyncProgress makes progress
 * reports happen inline so the tests can read the last value.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELTARO.Models;
using ELTARO.Services;
using Xunit;

namespace ELTARO.Tests
{
    /// <summary>The wizard's create path, the change-core window and the Forge installer step.</summary>
    public class CreateServerTests
    {
        [Fact]
        public async Task CreatesPaperServerFromVersionsToStore()
        {
            var web = FakeWeb.Install();
            // LocalHttp serves the jar on a real local URL, and the canned builds JSON points at
            // that URL.
            using var files = new LocalHttp();
            // The jar is a zip holding version.json, so it looks like a server jar to anything
            // that inspects it.
            byte[] jar = TestEnv.Zip(("version.json", "{\"id\":\"1.21.4\"}"));
            string jarUrl = files.Serve("paper-1.21.4-232.jar", jar);
            // The versions are grouped by minor line and flattened in order as 1.21.4, 1.21.3,
            // 1.20.6, 1.20.5-rc1. The last one is the only one not treated as a release.
            web.Route("https://fill.papermc.io/v3/projects/paper", "{\"versions\":{\"1.21\":[\"1.21.4\",\"1.21.3\"],\"1.20\":[\"1.20.6\",\"1.20.5-rc1\"]}}")
               .Route("https://fill.papermc.io/v3/projects/paper/versions/1.21.4/builds",
                      "[{\"id\":99,\"channel\":\"STABLE\",\"time\":\"2025-01-01T10:00:00Z\",\"downloads\":{}}," +
                      "{\"id\":232,\"channel\":\"STABLE\",\"time\":\"2025-03-02T12:34:56Z\",\"downloads\":{\"server:default\":{\"name\":\"paper-1.21.4-232.jar\",\"url\":\"" + jarUrl + "\"}}}]");

            var versions = await PaperResolver.VersionsAsync("paper");
            Assert.Equal(new[] { "1.21.4", "1.21.3", "1.20.6", "1.20.5-rc1" }, versions.Select(v => v.Id));
            Assert.False(versions[3].IsRelease);

            var sw = ServerSoftware.Find("paper");
            // Of the two builds, 99 has an empty downloads object. Build 232, which has the server
            // download and the later time, comes first and is marked recommended.
            var builds = await BuildCatalog.ListAsync(sw, "1.21.4", null);
            Assert.Equal("232", builds[0].Id);
            Assert.True(builds[0].Recommended);
            // The note is built from the build time cut to minutes (seconds dropped), then the
            // channel in lower case.
            Assert.Equal("2025-03-02 12:34  ·  stable", builds[0].Note);

            var inst = new ServerInstance { Name = "测试服", Directory = TestEnv.NewDir(), SoftwareId = "paper", SoftwareName = "Paper", McVersion = "1.21.4", Port = 25570 };
            var plan = await BuildCatalog.PlanAsync(sw, versions[0], builds[0], null);
            double last = -1;
            // ExecuteAsync downloads into the instance folder and sets JarPath and Mode on the
            // instance itself.
            await Downloader.ExecuteAsync(plan, inst.Directory, inst, new SyncProgress<double>(p => last = p), null, CancellationToken.None, null);
            Assert.Equal(Path.Combine(inst.Directory, "paper-1.21.4-232.jar"), inst.JarPath);
            Assert.Equal(jar, File.ReadAllBytes(inst.JarPath));
            Assert.Equal(LaunchMode.Jar, inst.Mode);
            // The test polls instead of asserting at once, so the final report of 1 may arrive
            // after ExecuteAsync returns.
            await TestEnv.WaitUntil(() => last == 1, "the progress to reach 1");

            // EnsureDefault writes the default properties first, which supply max-players=20. The
            // two Set calls then change only the port and motd.
            PropertiesFile.EnsureDefault(inst.Directory);
            var props = new PropertiesFile(inst.PropertiesPath);
            props.Set("server-port", inst.Port.ToString());
            props.Set("motd", inst.Name);
            PropertiesFile.AcceptEula(inst.Directory);
            ServerStore.AddOrUpdate(inst);

            string text = File.ReadAllText(inst.PropertiesPath);
            Assert.Contains("server-port=25570", text);
            Assert.Contains("motd=测试服", text);
            Assert.Contains("max-players=20", text);
            Assert.Contains("eula=true", File.ReadAllText(inst.EulaPath));
            // Reloading from disk shows the stored entry kept the JarPath set by the download.
            ServerStore.Load();
            var stored = ServerStore.Current.Servers.Single(s => s.Id == inst.Id);
            Assert.Equal(inst.JarPath, stored.JarPath);
        }

        /// <summary>
        /// Exits with code 3 unless the first argument is --installServer. Otherwise it writes
        /// win_args.txt under the forge 1.20.1-47.2.0 libraries path and prints "installed".
        /// </summary>
        const string InstallerSource = @"
import java.nio.file.*;
public class Installer {
    public static void main(String[] args) throws Exception {
        if (args.length == 0 || !args[0].equals(""--installServer"")) System.exit(3);
        Path dir = Paths.get(""libraries/net/minecraftforge/forge/1.20.1-47.2.0"");
        Files.createDirectories(dir);
        Files.write(dir.resolve(""win_args.txt""), ""-jar forge.jar"".getBytes());
        System.out.println(""installed"");
    }
}";

        [Fact]
        public async Task ForgeInstallerRunsAndLeavesArgsFileMode()
        {
            var web = FakeWeb.Install();
            web.Route("https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml",
                "<metadata><versioning><versions><version>1.20.1-47.1.0</version><version>1.20.1-47.2.0</version><version>1.19.2-43.3.0</version></versions></versioning></metadata>")
               .Route("https://maven.minecraftforge.net/net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-installer.jar",
                      File.ReadAllBytes(TestEnv.CompileJar("Installer", InstallerSource)));

            var sw = ServerSoftware.Find("forge");
            var builds = await BuildCatalog.ListAsync(sw, "1.20.1", null);
            // Of the three maven versions, only the 1.20.1 ones are kept. Each is reduced to the
            // part after the dash and listed newest first: 47.2.0, then 47.1.0.
            Assert.Equal(new[] { "47.2.0", "47.1.0" }, builds.Select(b => b.Id));
            var plan = await BuildCatalog.PlanAsync(sw, new VersionEntry("1.20.1", "release"), builds[0], null);
            Assert.True(plan.IsInstaller);

            var inst = new ServerInstance { Directory = TestEnv.NewDir(), JavaPath = "java" };
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // The installer runs through the "java" command, so a Java runtime must be on PATH.
            // Its output lines are reported into log.
            await Downloader.ExecuteAsync(plan, inst.Directory, inst, null, new SyncProgress<string>(log.Enqueue));
            // The args file left by the installer switches the instance to ArgsFile mode and
            // becomes ArgsFilePath.
            Assert.Equal(LaunchMode.ArgsFile, inst.Mode);
            Assert.Equal(Path.Combine(inst.Directory, "libraries", "net", "minecraftforge", "forge", "1.20.1-47.2.0", "win_args.txt"), inst.ArgsFilePath);
            Assert.Contains("installed", log);
            // The mirror candidate is asked before the official address.
            var asked = web.Requests.Where(r => r.EndsWith("installer.jar")).Select(r => new Uri(r).Host).Distinct().ToList();
            // Only two hosts were asked for the installer jar, with the mirror host first and the
            // official host second.
            Assert.Equal(new[] { "bmclapi2.bangbang93.com", "maven.minecraftforge.net" }, asked);
            Assert.True(inst.JarExists);
        }

        [Fact]
        public async Task FailingInstallerIsReported()
        {
            var web = FakeWeb.Install();
            var plan = new DownloadPlan { FileName = "forge-installer.jar", Url = "https://maven.minecraftforge.net/x/forge-installer.jar", IsInstaller = true, PostNote = "server" };
            // With the flag renamed, the installer exits with code 3. ExecuteAsync reports that as
            // an InvalidOperationException whose message carries the exit code.
            web.Route(plan.Url, File.ReadAllBytes(TestEnv.CompileJar("Installer", InstallerSource.Replace("--installServer", "--other"))));
            var inst = new ServerInstance { Directory = TestEnv.NewDir(), JavaPath = "java" };
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Downloader.ExecuteAsync(plan, inst.Directory, inst, null, null));
            Assert.Contains("退出码 3", ex.Message);
        }

        [Fact]
        public async Task ChangesCoreToRecommendedPurpurBuild()
        {
            var web = FakeWeb.Install();
            // The build named in "latest" (2400) is the one downloaded, and its number goes into
            // the jar name.
            web.Route("https://api.purpurmc.org/v2/purpur", "{\"project\":\"purpur\",\"versions\":[\"1.20.4\",\"1.21.4\"]}")
               .Route("https://api.purpurmc.org/v2/purpur/1.21.4", "{\"builds\":{\"latest\":\"2400\",\"all\":[\"2399\",\"2400\"]}}")
               .Route("https://api.purpurmc.org/v2/purpur/1.21.4/2400/download", new byte[] { 1, 2, 3 });
            // The instance starts as vanilla. ExecuteAsync replaces its JarPath with the Purpur
            // jar.
            var inst = new ServerInstance { Directory = TestEnv.NewDir(), SoftwareId = "vanilla", McVersion = "1.21.4" };

            var versions = await PurpurResolver.VersionsAsync();
            // The API lists 1.21.4 last, yet it comes first here, so the list is returned newest
            // first.
            Assert.Equal("1.21.4", versions[0].Id);
            var plan = await Downloader.ResolvePlanAsync(ServerSoftware.Find("purpur"), versions[0], null);
            await Downloader.ExecuteAsync(plan, inst.Directory, inst, null, null);
            Assert.Equal(Path.Combine(inst.Directory, "purpur-1.21.4-2400.jar"), inst.JarPath);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(inst.JarPath));
        }

        [Fact]
        public async Task VanillaPlanUsesVersionJsonAndFallsBackToMirror()
        {
            var web = FakeWeb.Install();
            // Clears the resolver's cache so that a manifest read by an earlier test is not
            // reused.
            VanillaResolver.ClearCache();
            web.Route("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
                "{\"versions\":[{\"id\":\"25w01a\",\"type\":\"snapshot\",\"url\":\"https://piston-meta.mojang.com/v1/25w01a.json\"},{\"id\":\"1.21.4\",\"type\":\"release\",\"url\":\"https://piston-meta.mojang.com/v1/1.21.4.json\"}]}")
               .Route("https://piston-meta.mojang.com/v1/1.21.4.json", "{\"downloads\":{\"server\":{\"url\":\"https://piston-data.mojang.com/v1/objects/abc/server.jar\"}}}");

            var versions = await VanillaResolver.VersionsAsync();
            Assert.Equal(new[] { "snapshot", "release" }, versions.Select(v => v.Type));
            // SpigotResolver draws on the same manifest but keeps only the release, 1.21.4.
            Assert.Equal(new[] { "1.21.4" }, (await SpigotResolver.VersionsAsync()).Select(v => v.Id));

            var plan = await VanillaResolver.PlanAsync(versions[1], null);
            Assert.Equal("https://piston-data.mojang.com/v1/objects/abc/server.jar", plan.Url);
            // The server URL from the version JSON comes first, and the mirror's address for the
            // same version is kept as the fallback.
            Assert.Equal(Mirrors.VersionServerUrl("1.21.4"), plan.FallbackUrl);

            // The version JSON of the snapshot is not served: the mirror's direct link is used.
            plan = await VanillaResolver.PlanAsync(versions[0], null);
            // The snapshot's version JSON has no route, so the mirror's address becomes the main
            // Url.
            Assert.Equal(Mirrors.VersionServerUrl("25w01a"), plan.Url);
        }

        [Fact]
        public async Task FabricAndLeavesBuildsAndPlans()
        {
            var web = FakeWeb.Install();
            // The game versions' stable flags decide IsRelease. The stable installer 1.0.1 is
            // picked over the newer unstable 1.1.0, and the stable loader 0.16.10 comes first.
            web.Route("https://meta.fabricmc.net/v2/versions/game", "[{\"version\":\"1.21.4\",\"stable\":true},{\"version\":\"25w01a\",\"stable\":false}]")
               .Route("https://meta.fabricmc.net/v2/versions/installer", "[{\"version\":\"1.1.0\",\"stable\":false},{\"version\":\"1.0.1\",\"stable\":true}]")
               .Route("https://meta.fabricmc.net/v2/versions/loader", "[{\"version\":\"0.16.10\",\"stable\":true},{\"version\":\"0.16.9\",\"stable\":false}]")
               .Route("https://api.leavesmc.org/v2/projects/leaves", "{\"versions\":[\"1.20.6\",\"1.21.4\"]}")
               .Route("https://api.leavesmc.org/v2/projects/leaves/versions/1.21.4/builds",
                      "{\"builds\":[{\"build\":7,\"time\":\"2025-02-01T00:00:00Z\",\"channel\":\"default\",\"downloads\":{\"application\":{\"name\":\"leaves-1.21.4.jar\"}}},{\"build\":12,\"time\":\"2025-03-01T00:00:00Z\",\"channel\":\"default\",\"downloads\":{\"application\":{\"name\":\"leaves-1.21.4-12.jar\"}}}]}");

            var games = await FabricResolver.VersionsAsync();
            Assert.True(games[0].IsRelease);
            Assert.False(games[1].IsRelease);
            var fabric = await BuildCatalog.ListAsync(ServerSoftware.Find("fabric"), "1.21.4", null);
            Assert.Equal("stable", fabric[0].Channel);
            Assert.Equal("1.0.1", fabric[0].Extra);
            var plan = await BuildCatalog.PlanAsync(ServerSoftware.Find("fabric"), games[0], fabric[0], null);
            // The plan URL is built from the game version, the loader version (the build Id) and
            // the installer version (Extra), in that order.
            Assert.Equal("https://meta.fabricmc.net/v2/versions/loader/1.21.4/0.16.10/1.0.1/server/jar", plan.Url);

            var leavesVersions = await LeavesResolver.VersionsAsync();
            // The Leaves API lists 1.21.4 last, yet it is returned first.
            Assert.Equal("1.21.4", leavesVersions[0].Id);
            var leaves = await BuildCatalog.ListAsync(ServerSoftware.Find("leaves"), "1.21.4", null);
            // Build 12, the later one, is listed first, and its own download name is used in the
            // plan URL.
            Assert.Equal("12", leaves[0].Id);
            plan = await BuildCatalog.PlanAsync(ServerSoftware.Find("leaves"), leavesVersions[0], leaves[0], null);
            Assert.Equal("https://api.leavesmc.org/v2/projects/leaves/versions/1.21.4/builds/12/downloads/leaves-1.21.4-12.jar", plan.Url);
            // Asking for build 99, which is not in the list, throws instead of building a URL.
            await Assert.ThrowsAsync<InvalidOperationException>(() => LeavesResolver.PlanAsync(leavesVersions[0], "99", null));
        }
    }

    /// <summary>Reports on the calling thread, so a test sees every value at once.</summary>
    sealed class SyncProgress<T> : IProgress<T>
    {
        readonly Action<T> _action;
        public SyncProgress(Action<T> action) { _action = action; }
        /// <summary>
        /// Runs the callback inline on the reporting thread, unlike Progress&lt;T&gt;, which posts
        /// to a captured context or the thread pool.
        /// </summary>
        public void Report(T value) => _action(value);
    }
}
