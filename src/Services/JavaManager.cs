using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>
    /// 查找本机 Java（JAVA_HOME、PATH、常见安装目录、注册表、程序自带的 ELTARO\Java\&lt;版本&gt;、设置中的列表），
    /// 以及从 Adoptium 下载 JRE。
    /// </summary>
    public static class JavaManager
    {
        const string AdoptiumApi = "https://api.adoptium.net/v3/assets/latest/{0}/hotspot?architecture=x64&image_type=jre&os=windows&vendor=eclipse";
        static readonly Regex VersionRe = new Regex("version \"([^\"]+)\"", RegexOptions.Compiled);

        /// <summary>检测到的全部 Java，按主版本从高到低排列。</summary>
        public static Task<List<JavaInfo>> DetectAsync()
        {
            return Task.Run(() => Detect());
        }

        static List<JavaInfo> Detect()
        {
            var result = new List<JavaInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string exe in Candidates())
            {
                string full;
                try { full = Path.GetFullPath(exe); } catch { continue; }
                if (!File.Exists(full) || !seen.Add(full)) continue;
                JavaInfo info = Inspect(full);
                if (info != null) result.Add(info);
            }
            result.Sort((a, b) => b.Major.CompareTo(a.Major));
            return result;
        }

        static IEnumerable<string> Candidates()
        {
            var settings = ServerStore.Current;
            if (settings != null)
            {
                if (!string.IsNullOrEmpty(settings.DefaultJavaPath)) yield return ExeOf(settings.DefaultJavaPath);
                if (settings.JavaPaths != null)
                    foreach (string p in settings.JavaPaths) if (!string.IsNullOrEmpty(p)) yield return ExeOf(p);
            }

            string home = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(home)) yield return Path.Combine(home, "bin", "java.exe");

            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (dir.Trim().Length > 0) yield return Path.Combine(dir.Trim().Trim('"'), "java.exe");

            var roots = new List<string> { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ELTARO", "Java") };
            foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string pf = Environment.GetFolderPath(sf);
                if (string.IsNullOrEmpty(pf)) continue;
                foreach (string vendor in new[] { "Java", "Eclipse Adoptium", "Eclipse Foundation", "Microsoft", "Zulu", "BellSoft", "Amazon Corretto" })
                    roots.Add(Path.Combine(pf, vendor));
            }
            foreach (string root in roots)
            {
                string[] dirs;
                try { dirs = Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0]; } catch { continue; }
                foreach (string d in dirs)
                {
                    string exe = FindJavaExe(d);
                    if (exe != null) yield return exe;
                }
            }

            foreach (string javaHome in RegistryHomes())
                yield return Path.Combine(javaHome, "bin", "java.exe");
        }

        /// <summary>设置里的条目可以是 java.exe 本身，也可以是 Java 目录。</summary>
        static string ExeOf(string path)
        {
            return Directory.Exists(path) ? (FindJavaExe(path) ?? path) : path;
        }

        static List<string> RegistryHomes()
        {
            var homes = new List<string>();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return homes;
            try
            {
                foreach (string keyPath in new[] { @"SOFTWARE\JavaSoft\JDK", @"SOFTWARE\JavaSoft\JRE", @"SOFTWARE\JavaSoft\Java Runtime Environment", @"SOFTWARE\JavaSoft\Java Development Kit", @"SOFTWARE\Eclipse Adoptium\JRE", @"SOFTWARE\Eclipse Adoptium\JDK" })
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        if (key == null) continue;
                        foreach (string name in key.GetSubKeyNames())
                        {
                            using (var sub = key.OpenSubKey(name))
                            {
                                string home = sub == null ? null : sub.GetValue("JavaHome") as string;
                                if (!string.IsNullOrEmpty(home)) homes.Add(home);
                            }
                        }
                    }
                }
            }
            catch { }
            return homes;
        }

        /// <summary>Java 目录中的 bin\java.exe；解压后多一层目录时也能找到。找不到返回 null。</summary>
        public static string FindJavaExe(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                string exe = Path.Combine(dir, "bin", "java.exe");
                if (File.Exists(exe)) return exe;
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    exe = Path.Combine(sub, "bin", "java.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            catch { }
            return null;
        }

        /// <summary>优先使用 preferredPath，其次设置里的默认 Java，最后取检测到的最高版本。</summary>
        public static JavaInfo FindBest(string preferredPath)
        {
            foreach (string p in new[] { preferredPath, ServerStore.Current == null ? null : ServerStore.Current.DefaultJavaPath })
            {
                if (string.IsNullOrEmpty(p)) continue;
                string exe = ExeOf(p);
                if (!File.Exists(exe)) continue;
                JavaInfo info = Inspect(exe);
                if (info != null) return info;
            }
            var all = Detect();
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>版本先读运行时目录里的 release 文件，没有时再执行 java -version。</summary>
        static JavaInfo Inspect(string exe)
        {
            string version = null, vendor = null;
            try
            {
                string home = Path.GetDirectoryName(Path.GetDirectoryName(exe));
                string release = Path.Combine(home, "release");
                if (File.Exists(release))
                {
                    var props = new PropertiesFile(release);
                    version = props.Get("JAVA_VERSION", null);
                    vendor = props.Get("IMPLEMENTOR", null);
                    if (version != null) version = version.Trim('"');
                    if (vendor != null) vendor = vendor.Trim('"');
                }
            }
            catch { }
            if (string.IsNullOrEmpty(version)) version = RunVersion(exe);
            int major = MajorOf(version);
            if (major <= 0) return null;
            return new JavaInfo { Path = exe, Version = version, Major = major, Vendor = vendor };
        }

        static string RunVersion(string exe)
        {
            try
            {
                var psi = new ProcessStartInfo(exe, "-version")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                using (var p = Process.Start(psi))
                {
                    var err = p.StandardError.ReadToEndAsync();
                    var output = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } return null; }
                    Match m = VersionRe.Match(err.Result + output.Result);
                    return m.Success ? m.Groups[1].Value : null;
                }
            }
            catch { return null; }
        }

        /// <summary>"1.8.0_392" → 8，"17.0.9" → 17，"21" → 21。</summary>
        static int MajorOf(string version)
        {
            if (string.IsNullOrEmpty(version)) return 0;
            string[] p = version.Split('.', '_', '-', '+');
            int a, b;
            if (!int.TryParse(p[0], out a)) return 0;
            if (a == 1 && p.Length > 1 && int.TryParse(p[1], out b)) return b;
            return a;
        }

        /// <summary>按游戏版本推荐的 Java 主版本（与导入时的规则一致）。</summary>
        public static int SuggestedMajor(string mcVersion)
        {
            return Importer.GuessJavaMajor(mcVersion);
        }

        /// <summary>
        /// 下载 Temurin JRE 的 zip 并解压到 dir，返回其中的 java.exe。国内镜像优先，官方地址最后。
        /// </summary>
        public static async Task<string> DownloadJreAsync(int major, string dir, IProgress<double> progress, IProgress<string> log, CancellationToken ct, IProgress<DlProgress> speed = null)
        {
            if (log != null) log.Report("正在获取 Java " + major + " 的下载信息 ...");
            var assets = await Web.GetJsonAsync(string.Format(AdoptiumApi, major)).ConfigureAwait(false) as IList;
            var package = assets != null && assets.Count > 0 ? Json.Get(Json.Get(assets[0], "binary"), "package") : null;
            string name = Json.Str(package, "name"), link = Json.Str(package, "link");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(link))
                throw new InvalidOperationException("没有找到 Java " + major + " 的下载地址。");

            Directory.CreateDirectory(dir);
            string zip = Path.Combine(dir, name);
            var urls = Mirrors.JavaMirrors(major, name);
            urls.Add(link);
            if (log != null) log.Report("正在下载 " + name + " ...");
            await FastDownload.DownloadAsync(urls, zip, Downloader.Forward(progress, speed), ct).ConfigureAwait(false);

            if (log != null) log.Report("正在解压 Java " + major + " ...");
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    string target = Path.Combine(dir, e.FullName);
                    if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                }
            }
            try { File.Delete(zip); } catch { }

            string exe = FindJavaExe(dir);
            if (exe == null) throw new InvalidOperationException("解压完成，但没有找到 java.exe。");
            if (log != null) log.Report("Java " + major + " 已安装：" + exe);
            return exe;
        }
    }
}
