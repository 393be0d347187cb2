/*
 * Checks how the app reads what already exists on disk: importing server jars, editing
 * server.properties in place, detecting and downloading Java runtimes, the ranged download with
 * URL fallback, and the settings store round trip, including a broken settings file. Most tests
 * share the global ServerStore, so tests that change its settings put them back before finishing.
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
    public class ImportTests
    {
        [Fact]
        public void ImportsJarFromServerFolder()
        {
            TestEnv.Init();
            string dir = TestEnv.NewDir();
            File.WriteAllText(Path.Combine(dir, "server.properties"), "motd=老朋友的服\nserver-port=25601\n");
            string jar = Path.Combine(dir, "server.jar");
            // The jar carries version.json with id 1.20.4 and a manifest naming the paperclip main
            // class, which is enough to identify paper. The name and port come from the
            // server.properties beside the jar.
            File.WriteAllBytes(jar, TestEnv.Zip(("version.json", "{\"id\":\"1.20.4\",\"java_version\":17}"),
                ("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\nMain-Class: io.papermc.paperclip.Main\n"), ("io/papermc/paperclip/Main.class", "")));

            // The jar's folder already holds server.properties, so that folder becomes the
            // instance folder rather than a copy.
            var inst = Importer.FromJar(jar, out _);
            Assert.Equal(dir, inst.Directory);
            Assert.Equal("paper", inst.SoftwareId);
            Assert.Equal("1.20.4", inst.McVersion);
            Assert.Equal("老朋友的服", inst.Name);
            Assert.Equal(25601, inst.Port);

            // A modern number whose first part is not 1 is read whole, not from its "1.2" tail.
            File.WriteAllBytes(jar, TestEnv.Zip(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\nImplementation-Version: 26.1.2\n")));
            // This jar has no version.json, so the game version comes from the manifest's
            // Implementation-Version.
            Assert.Equal("26.1.2", Importer.FromJar(jar, out _).McVersion);
        }

        [Fact]
        public void ImportOfBareJarCopiesItAndWritesDefaultProperties()
        {
            TestEnv.Init();
            // The random suffix gives each run a distinct jar name. No server.properties is placed
            // beside the jar.
            string jar = Path.Combine(TestEnv.NewDir(), "fabric-server-launch-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".jar");
            File.WriteAllBytes(jar, TestEnv.Zip(("net/fabricmc/loader/Main.class", "")));

            // The jar is copied into a new folder. The software is read from the fabric loader
            // class, and the missing version.json yields the "未能识别游戏版本" warning.
            var inst = Importer.FromJar(jar, out string warning);
            Assert.NotEqual(Path.GetDirectoryName(jar), inst.Directory);
            Assert.True(File.Exists(inst.JarPath));
            Assert.Equal("fabric", inst.SoftwareId);
            Assert.Contains("未能识别游戏版本", warning);
            var props = new PropertiesFile(inst.PropertiesPath);
            // The default properties written for the import carry the port assigned to the
            // instance and the stock motd.
            Assert.Equal(inst.Port, props.GetInt("server-port", 0));
            Assert.Equal("A Minecraft Server", props.Get("motd", null));
            // Removes the folder that the import created.
            Directory.Delete(inst.Directory, true);
        }

        [Fact]
        public void PropertiesSetKeepsCommentsAndOtherLines()
        {
            string dir = TestEnv.NewDir();
            string path = Path.Combine(dir, "server.properties");
            File.WriteAllText(path, "#comment\nmotd=old\npvp=true\n");
            var p = new PropertiesFile(path);
            p.Set("motd", "new");
            p.Set("max-players", "8");
            // Set rewrites an existing key in place, appends a new key at the end, and leaves
            // comments and other lines untouched. The file on disk changes on every call.
            Assert.Equal(new[] { "#comment", "motd=new", "pvp=true", "max-players=8" }, File.ReadAllLines(path));
            Assert.Equal(8, p.GetInt("max-players", 20));
            // A key that is absent gives back the default that was passed in.
            Assert.False(new PropertiesFile(path).GetBool("online-mode", false));

            PropertiesFile.EnsureDefault(dir);
            // EnsureDefault does not overwrite an existing file, so the edited motd survives.
            Assert.Equal("new", new PropertiesFile(path).Get("motd", null));
        }
    }

    public class JavaTests
    {
        /// <summary>
        /// Lays out a Java home with an empty bin/java.exe and a release file. Since the exe is
        /// empty, the version and vendor the test expects have to come from the release file.
        /// </summary>
        static string LayOut(string root, string folder, string version)
        {
            string home = Path.Combine(root, folder);
            Directory.CreateDirectory(Path.Combine(home, "bin"));
            File.WriteAllText(Path.Combine(home, "bin", "java.exe"), "");
            File.WriteAllText(Path.Combine(home, "release"), "IMPLEMENTOR=\"Eclipse Adoptium\"\nJAVA_VERSION=\"" + version + "\"\n");
            return home;
        }

        [Fact]
        public async Task DetectsRuntimesFromSettingsNewestFirst()
        {
            TestEnv.Init();
            string root = TestEnv.NewDir();
            string java8 = LayOut(root, "jre8", "1.8.0_392");
            string java17 = LayOut(root, "jdk-17", "17.0.9");
            // One entry is a home folder and the other points at java.exe directly; detection
            // accepts both forms.
            ServerStore.Current.JavaPaths = new System.Collections.Generic.List<string> { java8, Path.Combine(java17, "bin", "java.exe") };
            ServerStore.Current.DefaultJavaPath = null;
            try
            {
                // Results are narrowed to this root because detection also reports runtimes found
                // on the machine. "1.8.0_392" reads as major 8 and "17.0.9" as 17, ordered newest
                // first.
                var found = (await JavaManager.DetectAsync()).Where(j => j.Path.StartsWith(root)).ToList();
                Assert.Equal(new[] { 17, 8 }, found.Select(j => j.Major));
                Assert.Equal("17.0.9", found[0].Version);
                Assert.Equal("Eclipse Adoptium", found[0].Vendor);

                ServerStore.Current.DefaultJavaPath = java8;
                // With no path given, FindBest returns the runtime at DefaultJavaPath. An explicit
                // path wins over that default.
                Assert.Equal(8, JavaManager.FindBest(null).Major);
                Assert.Equal(17, JavaManager.FindBest(Path.Combine(java17, "bin", "java.exe")).Major);
                // 1.20.5 maps to Java 21, and 1.16.5 maps to Java 8.
                Assert.Equal(21, JavaManager.SuggestedMajor("1.20.5"));
                Assert.Equal(8, JavaManager.SuggestedMajor("1.16.5"));
            }
            finally
            {
                // Restores the shared settings whether or not the asserts passed.
                ServerStore.Current.JavaPaths.Clear();
                ServerStore.Current.DefaultJavaPath = null;
            }
        }

        [Fact]
        public async Task DownloadsJreFromServedZip()
        {
            var web = FakeWeb.Install();
            using var files = new LocalHttp();
            byte[] zip = TestEnv.Zip(("jdk-17.0.9+9-jre/bin/java.exe", "x"), ("jdk-17.0.9+9-jre/release", "JAVA_VERSION=\"17.0.9\""));
            string link = files.Serve("OpenJDK17U-jre_x64_windows.zip", zip);
            // The release lookup answers with a link on the local server. The mirror addresses are
            // given no routes, so they fail.
            web.Route("https://api.adoptium.net/v3/assets/latest/17/hotspot?architecture=x64&image_type=jre&os=windows&vendor=eclipse",
                "[{\"binary\":{\"package\":{\"name\":\"OpenJDK17U-jre_x64_windows.zip\",\"link\":\"" + link + "\"}}}]");
            string dir = Path.Combine(TestEnv.NewDir(), "17");

            // Returns the java.exe inside the folder unpacked from the zip, and the zip itself is
            // deleted afterwards.
            string exe = await JavaManager.DownloadJreAsync(17, dir, null, null, CancellationToken.None, null);
            Assert.Equal(Path.Combine(dir, "jdk-17.0.9+9-jre", "bin", "java.exe"), exe);
            Assert.False(File.Exists(Path.Combine(dir, "OpenJDK17U-jre_x64_windows.zip")));
            // The mirrors are asked first, the official link last.
            var asked = web.Requests.Where(r => r.Contains("OpenJDK17U")).Select(r => new Uri(r).Host).Distinct().ToList();
            // The two mirror hosts were asked first and in this order, and the local official link
            // last.
            Assert.Equal(new[] { "mirror.nju.edu.cn", "mirrors.tuna.tsinghua.edu.cn", "127.0.0.1" }, asked);
        }
    }

    public class FastDownloadTests
    {
        [Fact]
        public async Task DownloadsLargeFileOverRanges()
        {
            FakeWeb.Install();
            using var files = new LocalHttp();
            // The size is uneven (5 MiB plus 123 bytes). The fixed seed makes the content the same
            // on every run.
            var body = new byte[5 * 1024 * 1024 + 123];
            new Random(7).NextBytes(body);
            string url = files.Serve("big.bin", body);
            string dest = Path.Combine(TestEnv.NewDir(), "big.bin");
            DlProgress last = null;

            await FastDownload.DownloadAsync(url, dest, new SyncProgress<DlProgress>(p => last = p), CancellationToken.None);
            Assert.Equal(body, File.ReadAllBytes(dest));
            // More than two range requests show that the file was fetched in parts.
            Assert.True(files.RangeRequests > 2);
            Assert.Equal(1.0, last.Fraction);

            // A server that offers ranges but answers each one with the whole file gets one stream.
            files.IgnoreRanges = true;
            // Downloads again over the same destination file.
            await FastDownload.DownloadAsync(url, dest, null, CancellationToken.None);
            Assert.Equal(body, File.ReadAllBytes(dest));
        }

        [Fact]
        public async Task FallsBackToNextUrlAndReportsWhenAllFail()
        {
            var web = FakeWeb.Install();
            using var files = new LocalHttp();
            string good = files.Serve("a.jar", new byte[] { 9 });
            string dest = Path.Combine(TestEnv.NewDir(), "a.jar");
            // The first URL is not served, so the download moves on to the second one.
            await FastDownload.DownloadAsync(new[] { files.Prefix + "missing.jar", good }, dest, null, CancellationToken.None);
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(dest));

            // When every URL fails, the error is an InvalidOperationException whose message starts
            // with "下载失败".
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => FastDownload.DownloadAsync(new[] { files.Prefix + "missing.jar" }, dest, null, CancellationToken.None));
            Assert.StartsWith("下载失败", ex.Message);
        }
    }

    public class StoreTests
    {
        [Fact]
        public void RoundTripAndEnrichOnLoad()
        {
            TestEnv.Init();
            string dir = TestEnv.NewDir();
            string jar = Path.Combine(dir, "server.jar");
            File.WriteAllBytes(jar, TestEnv.Zip(("version.json", "{\"id\":\"1.21.1\"}"), ("net/fabricmc/loader/Main.class", "")));
            // The stored entry says vanilla with an unknown version, while the jar holds
            // version.json 1.21.1 and a fabric loader class. Load is expected to correct both from
            // the jar.
            var inst = new ServerInstance { Name = "旧服", Directory = dir, JarPath = jar, SoftwareId = "vanilla", McVersion = "未知", AutoRestart = true };
            ServerStore.AddOrUpdate(inst);
            ServerStore.Current.UpdateMode = UpdateMode.Auto;
            ServerStore.Save();

            ServerStore.Load();
            var loaded = ServerStore.Current.Servers.Single(s => s.Id == inst.Id);
            Assert.Equal("1.21.1", loaded.McVersion);
            Assert.Equal("fabric", loaded.SoftwareId);
            Assert.True(loaded.AutoRestart);
            Assert.Equal(UpdateMode.Auto, ServerStore.Current.UpdateMode);
            // The corrected version is written back to the settings file.
            Assert.Contains("\"1.21.1\"", File.ReadAllText(AppSettings.SettingsPath));

            ServerStore.Remove(loaded);
            ServerStore.Load();
            Assert.DoesNotContain(ServerStore.Current.Servers, s => s.Id == inst.Id);
            // Puts the update mode back to Prompt for the tests that follow.
            ServerStore.Current.UpdateMode = UpdateMode.Prompt;
            ServerStore.Save();
        }

        [Fact]
        public void BrokenSettingsFileGivesDefaults()
        {
            TestEnv.Init();
            // Keeps the real settings text so that it can be written back afterwards.
            string saved = File.Exists(AppSettings.SettingsPath) ? File.ReadAllText(AppSettings.SettingsPath) : null;
            try
            {
                File.WriteAllText(AppSettings.SettingsPath, "{ not json");
                ServerStore.Load();
                // Settings that cannot be parsed give an empty server list and the Prompt update
                // mode.
                Assert.Empty(ServerStore.Current.Servers);
                Assert.Equal(UpdateMode.Prompt, ServerStore.Current.UpdateMode);
            }
            finally
            {
                if (saved != null) File.WriteAllText(AppSettings.SettingsPath, saved);
                // Reloads after the restore so that later tests see the original settings.
                ServerStore.Load();
            }
        }
    }
}
