/*
 * Tests UpdateService against a LocalHttp server, with FakeWeb installed so no request leaves the
 * machine. One test checks a JSON feed for a newer version; the other downloads, unpacks and
 * stages an update or reports the failing step. Feed builds the JSON the service reads, with
 * version, url and notes fields.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ELTARO.Models;
using ELTARO.Services;
using Xunit;

namespace ELTARO.Tests
{
    public class UpdateTests
    {
        static byte[] Feed(string version) => Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"url\":\"http://127.0.0.1/x.zip\",\"notes\":\"修复若干问题\"}");

        [Fact]
        public async Task CheckComparesVersionsNotText()
        {
            FakeWeb.Install();
            using var files = new LocalHttp();
            // The feed URL is stored in the settings. The running version is pinned to 1.0.0 so
            // the comparisons below have a fixed base.
            ServerStore.Current.UpdateFeedUrl = files.Serve("latest.json", Feed("1.0.10"));
            Assert.Equal("1.0.0", UpdateService.CurrentVersion);

            var info = await UpdateService.CheckAsync(ServerStore.Current.UpdateFeedUrl);
            // A newer version returns its fields, notes included.
            Assert.Equal("1.0.10", info.Version);
            Assert.Equal("修复若干问题", info.Notes);

            files.Serve("latest.json", Feed("1.0.0"));
            // Equal and older versions both return null, meaning no update is offered.
            Assert.Null(await UpdateService.CheckAsync(ServerStore.Current.UpdateFeedUrl));
            files.Serve("latest.json", Feed("0.9.9"));
            Assert.Null(await UpdateService.CheckAsync(ServerStore.Current.UpdateFeedUrl));

            files.Serve("latest.json", Encoding.UTF8.GetBytes("<html>oops"));
            // Text that is not JSON throws some exception, while valid JSON with no version throws
            // FormatException specifically.
            await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.CheckAsync(ServerStore.Current.UpdateFeedUrl));
            files.Serve("latest.json", Encoding.UTF8.GetBytes("{\"notes\":\"no version\"}"));
            await Assert.ThrowsAsync<FormatException>(() => UpdateService.CheckAsync(ServerStore.Current.UpdateFeedUrl));
        }

        [Fact]
        public async Task DownloadUnpacksIntoStagingOrReportsFailure()
        {
            FakeWeb.Install();
            using var files = new LocalHttp();
            var info = new UpdateInfo { Version = "1.1.0", Url = files.Serve("ELTARO-1.1.0.zip", TestEnv.Zip(("ELTARO.exe", "new"), ("zh/readme.txt", "说明"))) };
            // Unpacked files are staged under AppDataDir/update/files, with update.bat one level
            // up.
            string staging = Path.Combine(AppSettings.AppDataDir, "update", "files");

            string result = await UpdateService.DownloadAndInstallAsync(info);
            Assert.Equal("new", File.ReadAllText(Path.Combine(staging, "ELTARO.exe")));
            Assert.Equal("说明", File.ReadAllText(Path.Combine(staging, "zh", "readme.txt")));
            // The batch script copies from the staging folder with xcopy.
            Assert.Contains("xcopy \"" + staging, File.ReadAllText(Path.Combine(AppSettings.AppDataDir, "update", "update.bat")));
            // The updater script is a Windows batch file: on this Linux machine, without cmd.exe, its start is the step that fails.
            Assert.StartsWith("更新失败（启动更新程序）", result);

            // For an unknown name LocalHttp answers 404, and the failure comes back as a message
            // naming the download step rather than being thrown.
            string error = await UpdateService.DownloadAndInstallAsync(new UpdateInfo { Version = "1.1.0", Url = files.Prefix + "missing.zip" });
            Assert.StartsWith("更新失败（下载更新包）", error);
        }
    }
}
