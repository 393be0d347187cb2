/*
 * Checks a JSON feed for a newer version and installs it. The zip is downloaded and extracted
 * under the app data update folder. A batch script then waits for this process to exit, copies the
 * files over the program folder and restarts the program. After DownloadAndInstallAsync returns
 * null, the caller has to exit for the script to continue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>更新源里比当前版本新的一个版本。</summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// 程序自身的更新：读取更新源 JSON（{"version": "1.2.0", "url": "…zip", "notes": "…"}），
    /// 下载程序文件的 zip，解压到暂存目录，再由一个小的更新脚本在本程序退出后覆盖文件并重新启动。
    /// </summary>
    public static class UpdateService
    {
        /// <summary>程序版本，来自项目文件中的 Version。</summary>
        public static string CurrentVersion
        {
            get { return typeof(UpdateService).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>有更新的版本时返回其信息，否则返回 null。网络或格式错误直接抛出，由调用方处理。</summary>
        public static async Task<UpdateInfo> CheckAsync(string feedUrl)
        {
            var feed = await Web.GetJsonAsync(feedUrl).ConfigureAwait(false);
            string version = Json.Str(feed, "version");
            Version latest;
            // A missing version becomes an empty string, which fails to parse and throws.
            if (!System.Version.TryParse(version ?? "", out latest))
                throw new FormatException("更新源中的版本号无效：" + (version ?? "（空）"));
            // A feed "1.3.0" against a current "1.2.0" returns info; an equal or older version
            // returns null.
            if (latest <= System.Version.Parse(CurrentVersion)) return null;
            return new UpdateInfo { Version = version, Url = Json.Str(feed, "url"), Notes = Json.Str(feed, "notes") };
        }

        /// <summary>
        /// 下载并解压更新包，启动更新脚本。成功时返回 null（脚本会等本程序退出后接手），
        /// 任何一步失败时返回给用户看的说明。
        /// </summary>
        public static async Task<string> DownloadAndInstallAsync(UpdateInfo info, IProgress<double> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // step names the stage that is running, so the message returned on failure says where
            // it stopped.
            string step = "下载更新包";
            try
            {
                string root = Path.Combine(AppSettings.AppDataDir, "update");
                // Leftovers from an earlier attempt are deleted, so the zip and extraction target
                // are always fresh.
                if (Directory.Exists(root)) Directory.Delete(root, true);
                Directory.CreateDirectory(root);
                string zip = Path.Combine(root, "update.zip");
                // Maps the downloader's progress to a fraction; with no progress given, reports
                // are dropped.
                var dl = new Progress<DlProgress>(p => { if (progress != null) progress.Report(p.Fraction); });
                await FastDownload.DownloadAsync(info.Url, zip, dl, ct).ConfigureAwait(false);

                step = "解压更新包";
                string staging = Path.Combine(root, "files");
                ZipFile.ExtractToDirectory(zip, staging);

                step = "启动更新程序";
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                var self = Process.GetCurrentProcess();
                string exe = self.MainModule.FileName;
                string script = Path.Combine(root, "update.bat");
                // The script switches the console to UTF-8 for non-ASCII paths and polls tasklist
                // once a second until this PID is gone. It then copies the staged tree recursively
                // over appDir, overwriting files, and starts the executable again.
                File.WriteAllText(script, string.Join("\r\n", new[]
                {
                    "@echo off",
                    "chcp 65001 >nul",
                    ":wait",
                    "tasklist /FI \"PID eq " + self.Id + "\" 2>nul | find \"" + self.Id + "\" >nul",
                    "if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)",
                    "xcopy \"" + staging + "\\*\" \"" + appDir + "\\\" /E /Y /I /Q >nul",
                    "start \"\" \"" + exe + "\"",
                    ""
                }), new UTF8Encoding(false));
                // Started hidden in the update folder and not awaited, so it keeps running after
                // this process exits.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root });
                return null;
            }
            catch (OperationCanceledException) { return "更新已取消。"; }
            catch (Exception ex) { return "更新失败（" + step + "）：" + ex.Message; }
        }
    }
}
