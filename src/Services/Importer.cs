/*
 * Turns a server jar, or a folder holding one, into a ServerInstance by working out its server
 * type, game version, loader version and required Java. FromJar first checks whether the jar's
 * folder already holds server files; if not, it copies the jar into a new folder under the
 * application's ELTARO directory, then hands off to FromDirectory. FromDirectory picks a jar if
 * none is given and calls InspectJar. InspectJar reads version.json, patch.properties and the
 * manifest from the jar, then combines them with the libraries tree, sibling jars and the file
 * name. FromDirectory then prepares server.properties and a port, chooses the launch mode and
 * matches a Java install. EnrichMetadata reruns the same detection on an instance that already
 * exists, and most read failures are swallowed so detection falls back to weaker clues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>
    /// 把一个已有的 jar 文件或包含 jar 的目录变成可管理的服务器实例。
    ///
    /// 核心识别：解析 jar 包内部的 META-INF/MANIFEST.MF 中的 Main-Class 主类，
    /// 再结合 version.json / patch.properties / libraries 目录，确定服务端类型、
    /// 游戏版本与加载器版本；不能只靠文件名。
    /// </summary>
    public static class Importer
    {
        /// <summary>枚举目录下可能的服务端 jar。</summary>
        public static List<string> FindJars(string dir)
        {
            // Collects top-level jars only; subfolders such as libraries are not searched.
            List<string> list = new List<string>();
            try
            {
                // A missing or unreadable directory throws here and is caught below, so the caller
                // gets an empty list rather than an exception.
                string[] files = Directory.GetFiles(dir, "*.jar", SearchOption.TopDirectoryOnly);
                foreach (string f in files)
                {
                    string name = Path.GetFileName(f).ToLowerInvariant();
                    // Any jar whose name contains "installer", in any case, is left out, so an
                    // installer is never picked as the server jar.
                    if (name.Contains("installer")) continue;
                    list.Add(f);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Order matters because one name can contain another: "neoforge" is tested before "forge",
        /// so "neoforge-21.1" gives "neoforge" and not "forge". A null name, or one with no known
        /// word, gives "vanilla".
        /// </summary>
        public static string GuessSoftwareId(string jarName)
        {
            string n = (jarName ?? "").ToLowerInvariant();
            if (n.Contains("leaves")) return "leaves";
            if (n.Contains("folia")) return "folia";
            if (n.Contains("velocity")) return "velocity";
            if (n.Contains("waterfall")) return "waterfall";
            if (n.Contains("purpur")) return "purpur";
            if (n.Contains("paper")) return "paper";
            if (n.Contains("spigot")) return "spigot";
            if (n.Contains("arclight")) return "arclight";
            if (n.Contains("neoforge")) return "neoforge";
            if (n.Contains("forge")) return "forge";
            if (n.Contains("fabric")) return "fabric";
            return "vanilla";
        }

        /// <summary>
        /// Tried first so an old-style number wins. For "paper-1.20.4-450" this gives "1.20.4".
        /// A "1.x" run must not follow a dot, so the tail of "26.1.2" is no match. Only when no
        /// "1.x" run exists does the broader pattern apply; for "server-24.1" that gives "24.1".
        /// </summary>
        static readonly Regex McVersionRe = new Regex(@"(?<!\.)\b(1\.\d{1,2}(?:\.\d{1,2})?)\b", RegexOptions.Compiled);
        /// <summary>
        /// This broader pattern accepts any one- or two-digit leading part, such as "24.1" or
        /// "26.1.2", and is used only after McVersionRe finds nothing.
        /// </summary>
        static readonly Regex ModernVersionRe = new Regex(@"\b(\d{1,2}\.\d{1,2}(?:\.\d{1,2})?)\b", RegexOptions.Compiled);
        /// <summary>
        /// Pulls the first "id" string value out of JSON text without a parser, so an "id" that
        /// appears earlier in the text would be taken instead.
        /// </summary>
        static readonly Regex JsonIdRe = new Regex("\"id\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// Takes the first "java_version" integer in the text, e.g. "java_version": 21 gives 21.
        /// </summary>
        static readonly Regex JsonJavaRe = new Regex("\"java_version\"\\s*:\\s*(\\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Returns null for null or empty text, and when neither pattern matches, e.g. for a name
        /// with no digits.
        /// </summary>
        public static string GuessVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            Match m = McVersionRe.Match(text);
            if (m.Success) return m.Groups[1].Value;
            m = ModernVersionRe.Match(text);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Carries detection results from InspectJar to FromDirectory and EnrichMetadata; a null
        /// string or a RequiredJava of 0 means that item was not found.
        /// </summary>
        private class JarInfo
        {
            public string SoftwareId;
            public string McVersion;
            public string LoaderVersion;
            public int RequiredJava;
        }

        // ---- jar 入口 ----

        public static ELTARO.Models.ServerInstance FromJar(string jarPath, out string warning)
        {
            // The out parameter must be set on every path; it is overwritten by FromDirectory at
            // the end.
            warning = null;
            if (string.IsNullOrWhiteSpace(jarPath) || !File.Exists(jarPath))
                throw new FileNotFoundException("服务端 jar 文件不存在：" + jarPath);
            string dir = Path.GetDirectoryName(jarPath);
            // GetDirectoryName gives null or empty for a root path, and there would be no folder
            // to run the server in.
            if (string.IsNullOrEmpty(dir)) throw new DirectoryNotFoundException("无法获取 jar 文件所在目录。");
            // jar 所在目录不像服务端目录时，把它复制到 ELTARO\<名称> 目录里运行，
            // 避免游戏文件散落在原目录中。
            if (!LooksLikeServerDir(dir))
            {
                // The copy target sits under the application's base directory, not next to the
                // original jar.
                string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ELTARO");
                string name = SafeFolderName(Path.GetFileNameWithoutExtension(jarPath));
                string newDir = Path.Combine(baseDir, name);
                // Collision loop: if "ELTARO\paper" exists it tries "paper-2", then "paper-3",
                // until it finds a name that is free.
                int i = 2;
                while (Directory.Exists(newDir)) newDir = Path.Combine(baseDir, name + "-" + (i++));
                Directory.CreateDirectory(newDir);
                string newJar = Path.Combine(newDir, Path.GetFileName(jarPath));
                // Only the jar is copied. The original file stays where it was, and the instance
                // from here on refers to the copy.
                File.Copy(jarPath, newJar, true);
                jarPath = newJar;
                dir = newDir;
            }
            return FromDirectory(dir, jarPath, out warning);
        }

        /// <summary>判断一个目录是不是 MC 服务端落脚点(里面已有游戏文件)。</summary>
        static bool LooksLikeServerDir(string dir)
        {
            // One marker file or folder is enough. An IO error counts as "not a server folder",
            // which makes FromJar copy the jar.
            try
            {
                return File.Exists(Path.Combine(dir, "server.properties")) ||
                       File.Exists(Path.Combine(dir, "eula.txt")) ||
                       Directory.Exists(Path.Combine(dir, "world")) ||
                       Directory.Exists(Path.Combine(dir, "plugins")) ||
                       Directory.Exists(Path.Combine(dir, "mods"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces each character that is not allowed in file names with '_' and strips trailing
        /// dots. For example, "server.." becomes "server", while "..." ends up empty and falls back
        /// to "imported-server".
        /// </summary>
        static string SafeFolderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "imported-server";
            char[] bad = Path.GetInvalidFileNameChars();
            char[] chars = name.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(bad, chars[i]) >= 0) chars[i] = '_';
            string s = new string(chars).Trim().TrimEnd('.');
            return string.IsNullOrEmpty(s) ? "imported-server" : s;
        }

        // ---- 目录入口 ----

        public static ELTARO.Models.ServerInstance FromDirectory(string dir, string jarPath, out string warning)
        {
            warning = null;
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("目录不存在：" + dir);

            // An empty or stale jarPath is not an error; PickServerJar chooses one, and only an
            // empty folder throws.
            if (string.IsNullOrEmpty(jarPath) || !File.Exists(jarPath))
            {
                string picked = PickServerJar(dir);
                if (string.IsNullOrEmpty(picked)) throw new FileNotFoundException("该目录下没有找到服务端 jar 文件。");
                jarPath = picked;
            }

            string jarName = Path.GetFileNameWithoutExtension(jarPath);
            // Detection reads the jar itself, so a renamed jar is still identified by its contents
            // first.
            JarInfo info = InspectJar(jarPath, dir);

            string softwareId;
            if (!string.IsNullOrEmpty(info.SoftwareId)) softwareId = info.SoftwareId;
            else softwareId = GuessSoftwareId(jarName);

            // Find may give null for an id it does not know; SoftwareName below falls back to the
            // unknown label in that case.
            ServerSoftware sw = ServerSoftware.Find(softwareId);

            string props = Path.Combine(dir, "server.properties");
            // Read before the existence check, so Get and GetInt return the supplied defaults when
            // the file is absent.
            PropertiesFile p = new PropertiesFile(props);
            bool hadProps = File.Exists(props);
            string motd = hadProps ? p.Get("motd", "") : "";
            // When the file exists, its port is kept even if another instance uses it; only a new
            // folder gets a port from FindFreePort.
            int port = p.GetInt("server-port", 25565);
            if (!hadProps)
            {
                // 没有 server.properties 的服务端首次启动时会用默认端口 25565，
                // 这里预先写一份默认属性文件，并挑一个没被别的实例占用的端口，
                // 否则同时启动两个服就会端口冲突。
                PropertiesFile.EnsureDefault(dir);
                // FindFreePort skips ports used by stored instances and ports it cannot bind on
                // loopback.
                port = FindFreePort();
                p.Set("server-port", port.ToString());
            }

            // The MOTD becomes the display name unless it is blank or the stock text; e.g. "
            // Survival  " gives "Survival", and otherwise the folder name is used.
            string serverName = !string.IsNullOrWhiteSpace(motd) && motd.Trim() != "A Minecraft Server"
                ? motd.Trim()
                : new DirectoryInfo(dir).Name;

            // Memory limits are fixed defaults (4096 MB max, 1024 MB min), and Mode starts as Jar
            // until the args-file check below.
            ELTARO.Models.ServerInstance inst = new ELTARO.Models.ServerInstance
            {
                Name = serverName,
                Directory = dir,
                SoftwareId = softwareId,
                SoftwareName = sw != null ? sw.Name : "未知核心",
                McVersion = string.IsNullOrEmpty(info.McVersion) ? "未知" : info.McVersion,
                LoaderVersion = info.LoaderVersion,
                JarPath = jarPath,
                Mode = ELTARO.Models.LaunchMode.Jar,
                Port = port,
                MaxMemoryMb = 4096,
                MinMemoryMb = 1024
            };

            // NeoForge / Forge 新版使用 @user_jvm_args.txt + win_args.txt 方式启动
            string argsFile = Downloader.FindArgsFile(dir);
            // Only Forge and NeoForge switch to args-file launch; a Fabric or Paper folder that
            // happens to contain an args file keeps Jar mode.
            if (argsFile != null && (softwareId == "forge" || softwareId == "neoforge"))
            {
                inst.Mode = ELTARO.Models.LaunchMode.ArgsFile;
                inst.ArgsFilePath = argsFile;
            }

            // This compares against the same literal used above for an unknown version, so the two
            // strings must stay identical.
            if (inst.McVersion == "未知") warning = AddWarning(warning, "未能识别游戏版本，可在高级设置中手动填写。");

            // A java_version from version.json wins. Otherwise the version string decides, e.g.
            // "1.20.4" gives 17 and "1.20.5" gives 21.
            int needJava = info.RequiredJava > 0 ? info.RequiredJava : GuessJavaMajor(inst.McVersion);
            ConfigureJava(inst, needJava, ref warning);

            return inst;
        }

        /// <summary>
        /// 用当前的识别逻辑给已导入的实例补全或纠正游戏版本/服务端类型/加载器版本。
        /// </summary>
        public static bool EnrichMetadata(ELTARO.Models.ServerInstance inst)
        {
            // Returns true only when at least one field actually changed. An empty detection
            // result never clears a stored value.
            if (inst == null || string.IsNullOrEmpty(inst.Directory) || !Directory.Exists(inst.Directory)) return false;
            try
            {
                // File.Exists returns false for a null path, so a missing JarPath falls through to
                // PickServerJar.
                string jarPath = File.Exists(inst.JarPath) ? inst.JarPath : PickServerJar(inst.Directory);
                if (string.IsNullOrEmpty(jarPath)) return false;
                JarInfo info = InspectJar(jarPath, inst.Directory);
                bool changed = false;
                if (!string.IsNullOrEmpty(info.McVersion) && inst.McVersion != info.McVersion)
                {
                    inst.McVersion = info.McVersion;
                    changed = true;
                }
                // The id comparison ignores case, and the stored id takes sw.Id from the
                // catalogue. An id that Find does not know leaves both fields alone.
                if (!string.IsNullOrEmpty(info.SoftwareId) && !string.Equals(inst.SoftwareId, info.SoftwareId, StringComparison.OrdinalIgnoreCase))
                {
                    ELTARO.Models.ServerSoftware sw = ELTARO.Models.ServerSoftware.Find(info.SoftwareId);
                    if (sw != null)
                    {
                        inst.SoftwareId = sw.Id;
                        inst.SoftwareName = sw.Name;
                        changed = true;
                    }
                }
                if (!string.IsNullOrEmpty(info.LoaderVersion) && inst.LoaderVersion != info.LoaderVersion)
                {
                    inst.LoaderVersion = info.LoaderVersion;
                    changed = true;
                }
                return changed;
            }
            catch { return false; }
        }

        /// <summary>从目录中挑选最可能的服务端 jar 文件。</summary>
        static string PickServerJar(string dir)
        {
            // Returns null when there are no jars or on any IO error.
            try
            {
                List<string> jars = FindJars(dir);
                if (jars.Count == 0) return null;
                // In a Fabric launcher folder, the first jar with "fabric" in its name is taken
                // before the size rule, so the larger vanilla jar it launches is not chosen.
                if (File.Exists(Path.Combine(dir, "fabric-server-launcher.properties")))
                {
                    foreach (string j in jars)
                    {
                        string name = Path.GetFileName(j).ToLowerInvariant();
                        if (name.Contains("fabric")) return j;
                    }
                }
                // Otherwise the largest file wins; the sort is descending by byte length, and jars
                // of equal size keep no set order.
                jars.Sort(delegate(string a, string b)
                {
                    FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
                    return fb.Length.CompareTo(fa.Length);
                });
                return jars[0];
            }
            catch { return null; }
        }

        // ---- jar 内部识别 ----

        static JarInfo InspectJar(string jarPath, string dir)
        {
            // One pass over the archive records every entry name and keeps the text of the three
            // root files that detection needs.
            JarInfo info = new JarInfo();
            List<string> entries = new List<string>();
            string versionJson = null, patchProps = null, manifest = null;

            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(jarPath))
                {
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        entries.Add(e.FullName);
                        // Names are matched as full root paths without regard to case, so a
                        // version.json nested in a subfolder is ignored.
                        if (string.Equals(e.FullName, "version.json", StringComparison.OrdinalIgnoreCase))
                            versionJson = ReadEntryText(e);
                        else if (string.Equals(e.FullName, "patch.properties", StringComparison.OrdinalIgnoreCase))
                            patchProps = ReadEntryText(e);
                        else if (string.Equals(e.FullName, "META-INF/MANIFEST.MF", StringComparison.OrdinalIgnoreCase))
                            manifest = ReadEntryText(e);
                    }
                }
            }
            catch { }

            string jarName = Path.GetFileNameWithoutExtension(jarPath);
            string mainClass = ReadMainClass(manifest);
            info.SoftwareId = DetectSoftware(mainClass, entries, jarName, dir);
            info.McVersion = DetectVersion(versionJson, patchProps, manifest, jarName, dir);
            info.LoaderVersion = DetectLoader(dir, info.SoftwareId);
            // The jar's own java_version comes first; 0 means it was not found, and the sibling
            // jars are tried next.
            info.RequiredJava = RequiredJavaFromVersion(versionJson);
            if (info.RequiredJava <= 0) info.RequiredJava = RequiredJavaFromSibling(dir, jarName);
            return info;
        }

        /// <summary>
        /// Decodes as UTF-8 and returns null on any read failure, which callers treat as "file
        /// absent".
        /// </summary>
        static string ReadEntryText(ZipArchiveEntry entry)
        {
            try
            {
                using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

        /// <summary>
        /// Only the first Main-Class line counts. Lines are split after removing '\r', so CRLF and
        /// LF manifests are handled alike.
        /// </summary>
        static string ReadMainClass(string manifest)
        {
            if (string.IsNullOrEmpty(manifest)) return null;
            string[] lines = manifest.Replace("\r", "").Split('\n');
            foreach (string ln in lines)
            {
                // 11 is the length of "Main-Class:", so Substring keeps just the class name.
                if (ln.StartsWith("Main-Class:", StringComparison.OrdinalIgnoreCase))
                    return ln.Substring(11).Trim();
            }
            return null;
        }

        static string DetectSoftware(string mainClass, List<string> entries, string jarName, string dir)
        {
            // The clues run from strongest to weakest: Main-Class, then jar name, then package
            // paths in the jar, then marker files, then the libraries folder. The first hit ends
            // the search.
            string mc = (mainClass ?? "").ToLowerInvariant();
            string jn = (jarName ?? "").ToLowerInvariant();

            // 先按 Main-Class 包名识别
            if (mc.Contains("leaves")) return "leaves";
            if (mc.Contains("purpur")) return "purpur";
            if (mc.Contains("arclight")) return "arclight";
            if (mc.Contains("velocity")) return "velocity";
            if (mc.Contains("waterfall")) return "waterfall";
            if (mc.Contains("neoforge")) return "neoforge";
            if (mc.Contains("fabric")) return "fabric";
            if (mc.Contains("forge")) return "forge";
            // A CraftBukkit main class is reported as "spigot".
            if (mc.Contains("craftbukkit")) return "spigot";

            // 再按文件名识别
            if (jn.Contains("folia")) return "folia";
            if (jn.Contains("leaves")) return "leaves";
            if (jn.Contains("purpur")) return "purpur";
            if (jn.Contains("velocity")) return "velocity";
            if (jn.Contains("waterfall")) return "waterfall";
            if (jn.Contains("arclight")) return "arclight";
            if (jn.Contains("neoforge")) return "neoforge";
            if (jn.Contains("forge")) return "forge";
            if (jn.Contains("fabric")) return "fabric";
            if (jn.Contains("paper")) return "paper";
            if (jn.Contains("spigot")) return "spigot";

            // 再按 jar 内部包路径识别
            if (HasEntryPrefix(entries, "io/github/waterfallmc/")) return "waterfall";
            if (HasEntryPrefix(entries, "com/velocitypowered/")) return "velocity";
            if (HasEntryPrefix(entries, "org/leavesmc/")) return "leaves";
            if (HasEntryPrefix(entries, "org/purpurmc/")) return "purpur";
            if (HasEntryPrefix(entries, "io/papermc/")) return "paper";
            if (HasEntryPrefix(entries, "net/fabricmc/")) return "fabric";
            if (HasEntryPrefix(entries, "net/neoforged/")) return "neoforge";
            if (HasEntryPrefix(entries, "net/minecraftforge/")) return "forge";
            // Marker files inside the jar: patch.properties means a Paper-style patcher, and
            // versions.list or libraries.list means a vanilla bundler.
            if (HasEntry(entries, "patch.properties")) return "paper";
            if (HasEntry(entries, "fabric-server-launcher.properties")) return "fabric";
            if (HasEntry(entries, "META-INF/versions.list") || HasEntry(entries, "META-INF/libraries.list")) return "vanilla";

            // The paperclip and bundler main-class checks come after the entry checks, so a
            // package path found in the jar takes priority over them.
            if (mc.Contains("paperclip")) return "paper";
            if (mc.Contains("bundler")) return "vanilla";

            // These check the server folder's libraries tree, not the jar, and catch
            // installer-based setups whose launch jar carries no clear clue.
            if (Directory.Exists(Path.Combine(dir, "libraries", "net", "fabricmc", "fabric-loader"))) return "fabric";
            if (Directory.Exists(Path.Combine(dir, "libraries", "net", "neoforged", "neoforge"))) return "neoforge";
            if (Directory.Exists(Path.Combine(dir, "libraries", "net", "minecraftforge", "forge"))) return "forge";

            // Every name that GuessSoftwareId knows was already tested on the jar name above, so
            // this returns "vanilla" and the result is never null.
            return GuessSoftwareId(jarName);
        }

        static string DetectVersion(string versionJson, string patchProps, string manifest, string jarName, string dir)
        {
            // Priority: the id in version.json, then the patch.properties version, then the
            // libraries tree, then a sibling jar, then the jar's file name, and last the manifest
            // headers. The result is null only when all of them fail.
            if (!string.IsNullOrEmpty(versionJson))
            {
                Match m = JsonIdRe.Match(versionJson);
                if (m.Success && m.Groups[1].Value.Trim().Length > 0)
                    return m.Groups[1].Value.Trim();
            }
            if (!string.IsNullOrEmpty(patchProps))
            {
                // "version" is preferred, and "minecraftVersion" is the fallback key.
                string v = ParseProperty(patchProps, "version");
                if (string.IsNullOrEmpty(v)) v = ParseProperty(patchProps, "minecraftVersion");
                if (!string.IsNullOrEmpty(v)) return v;
            }
            string fromLib = VersionFromLibraries(dir);
            if (!string.IsNullOrEmpty(fromLib)) return fromLib;
            string fromSibling = VersionFromSiblingJar(dir, jarName);
            if (!string.IsNullOrEmpty(fromSibling)) return fromSibling;

            string guess = GuessVersion(jarName);
            if (!string.IsNullOrEmpty(guess)) return guess;
            return VersionFromManifest(manifest);
        }

        /// <summary>
        /// Only the Implementation-, Specification- and Bundle-Version headers are looked at. The
        /// whole line goes through GuessVersion, e.g. "Implementation-Version: git-Paper-1.20.4"
        /// gives "1.20.4".
        /// </summary>
        static string VersionFromManifest(string manifest)
        {
            if (string.IsNullOrEmpty(manifest)) return null;
            string[] lines = manifest.Replace("\r", "").Split('\n');
            foreach (string ln in lines)
            {
                string t = ln.Trim();
                if (t.StartsWith("Implementation-Version:", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("Specification-Version:", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("Bundle-Version:", StringComparison.OrdinalIgnoreCase))
                {
                    string guess = GuessVersion(t);
                    if (!string.IsNullOrEmpty(guess)) return guess;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when there is no text, no match, or the number does not fit in an int.
        /// </summary>
        static int RequiredJavaFromVersion(string versionJson)
        {
            if (string.IsNullOrEmpty(versionJson)) return 0;
            Match m = JsonJavaRe.Match(versionJson);
            int major;
            return m.Success && int.TryParse(m.Groups[1].Value, out major) ? major : 0;
        }

        /// <summary>
        /// The serverJar named in fabric-server-launcher.properties is tried first. After that,
        /// every other top-level jar is tried, skipping the one being inspected by matching its
        /// name without extension; the first positive result wins.
        /// </summary>
        static int RequiredJavaFromSibling(string dir, string currentJarName)
        {
            try
            {
                string propsFile = Path.Combine(dir, "fabric-server-launcher.properties");
                if (File.Exists(propsFile))
                {
                    string serverJar = ParseProperty(File.ReadAllText(propsFile, Encoding.UTF8), "serverJar");
                    if (!string.IsNullOrEmpty(serverJar))
                    {
                        int major = RequiredJavaFromJar(Path.Combine(dir, serverJar));
                        if (major > 0) return major;
                    }
                }
                foreach (string jar in FindJars(dir))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(jar), currentJarName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    int major = RequiredJavaFromJar(jar);
                    if (major > 0) return major;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Only the root version.json of the given jar is read; a missing file, a bad zip or no
        /// entry gives 0.
        /// </summary>
        static int RequiredJavaFromJar(string jarPath)
        {
            try
            {
                if (!File.Exists(jarPath)) return 0;
                using (ZipArchive zip = ZipFile.OpenRead(jarPath))
                {
                    ZipArchiveEntry e = zip.GetEntry("version.json");
                    if (e != null) return RequiredJavaFromVersion(ReadEntryText(e));
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Forge folders are named like "1.20.1-47.2.0", and the part before the first dash gives
        /// "1.20.1". NeoForge folders such as "20.4.237" become "1.20.4", while "21.0.167" becomes
        /// "1.21.0" and then "1.21". If several versions are installed, whichever folder is
        /// enumerated first wins.
        /// </summary>
        static string VersionFromLibraries(string dir)
        {
            try
            {
                string forgeDir = Path.Combine(dir, "libraries", "net", "minecraftforge", "forge");
                if (Directory.Exists(forgeDir))
                {
                    foreach (string d in Directory.GetDirectories(forgeDir))
                    {
                        string name = Path.GetFileName(d);
                        // A Forge folder name without a dash is skipped, and the next folder is
                        // tried.
                        int dash = name.IndexOf('-');
                        if (dash > 0) return name.Substring(0, dash);
                    }
                }
                string neoDir = Path.Combine(dir, "libraries", "net", "neoforged", "neoforge");
                if (Directory.Exists(neoDir))
                {
                    foreach (string d in Directory.GetDirectories(neoDir))
                    {
                        string[] p = Path.GetFileName(d).Split('.');
                        if (p.Length >= 2)
                        {
                            string mc = "1." + p[0] + "." + p[1];
                            if (mc.EndsWith(".0")) mc = mc.Substring(0, mc.Length - 2);
                            return mc;
                        }
                    }
                }
                // The first folder name under net/minecraft/server is returned unchanged.
                string mcDir = Path.Combine(dir, "libraries", "net", "minecraft", "server");
                if (Directory.Exists(mcDir))
                {
                    foreach (string d in Directory.GetDirectories(mcDir))
                        return Path.GetFileName(d);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Searches in the same order as RequiredJavaFromSibling. Because VersionFromJarFile falls
        /// back to the file name, any sibling jar with a version-like name also counts.
        /// </summary>
        static string VersionFromSiblingJar(string dir, string currentJarName)
        {
            try
            {
                string propsFile = Path.Combine(dir, "fabric-server-launcher.properties");
                if (File.Exists(propsFile))
                {
                    string serverJar = ParseProperty(File.ReadAllText(propsFile, Encoding.UTF8), "serverJar");
                    if (!string.IsNullOrEmpty(serverJar))
                    {
                        string v = VersionFromJarFile(Path.Combine(dir, serverJar));
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
                foreach (string jar in FindJars(dir))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(jar), currentJarName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string v = VersionFromJarFile(jar);
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the version.json id, then the patch.properties version, then the file name. The
        /// file name is also used after an exception.
        /// </summary>
        static string VersionFromJarFile(string jarPath)
        {
            try
            {
                if (!File.Exists(jarPath)) return null;
                using (ZipArchive zip = ZipFile.OpenRead(jarPath))
                {
                    ZipArchiveEntry e = zip.GetEntry("version.json");
                    if (e != null)
                    {
                        string json = ReadEntryText(e);
                        // A failed read gives null text, and it is replaced with an empty string
                        // so the regex does not throw.
                        Match m = JsonIdRe.Match(json ?? "");
                        if (m.Success) return m.Groups[1].Value.Trim();
                    }
                    e = zip.GetEntry("patch.properties");
                    if (e != null)
                    {
                        string t = ParseProperty(ReadEntryText(e), "version");
                        if (!string.IsNullOrEmpty(t)) return t;
                    }
                }
            }
            catch { }
            return GuessVersion(Path.GetFileNameWithoutExtension(jarPath));
        }

        /// <summary>
        /// The loader version is the name of the first folder in the matching library tree. For
        /// Forge, the game-version prefix is dropped, e.g. "1.20.1-47.2.0" gives "47.2.0". Other
        /// server types give null.
        /// </summary>
        static string DetectLoader(string dir, string softwareId)
        {
            if (softwareId == "fabric")
                return FirstLibraryVersion(dir, "fabricmc", "fabric-loader");
            if (softwareId == "forge")
            {
                string f = FirstLibraryVersion(dir, "minecraftforge", "forge");
                if (!string.IsNullOrEmpty(f))
                {
                    int dash = f.IndexOf('-');
                    return dash >= 0 ? f.Substring(dash + 1) : f;
                }
            }
            if (softwareId == "neoforge")
                return FirstLibraryVersion(dir, "neoforged", "neoforge");
            return null;
        }

        /// <summary>
        /// Looks under libraries/net/&lt;group&gt;/&lt;artifact&gt;; returns null when that folder
        /// has no subfolders or cannot be read.
        /// </summary>
        static string FirstLibraryVersion(string dir, string group, string artifact)
        {
            try
            {
                string d = Path.Combine(dir, "libraries", "net", group, artifact);
                if (!Directory.Exists(d)) return null;
                foreach (string v in Directory.GetDirectories(d))
                    return Path.GetFileName(v);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Skips blank lines and '#' lines, needs a key before '=', and compares keys without
        /// regard to case. The first match wins, e.g. "version = 1.20.4" gives "1.20.4".
        /// </summary>
        static string ParseProperty(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] lines = text.Replace("\r", "").Split('\n');
            foreach (string ln in lines)
            {
                string t = ln.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                int eq = t.IndexOf('=');
                if (eq <= 0) continue;
                if (t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return t.Substring(eq + 1).Trim();
            }
            return null;
        }

        /// <summary>
        /// A case-insensitive linear scan over the full entry paths.
        /// </summary>
        static bool HasEntry(List<string> entries, string name)
        {
            foreach (string e in entries)
                if (string.Equals(e, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The prefixes passed in end with '/', so any class under that package tree counts as a
        /// match.
        /// </summary>
        static bool HasEntryPrefix(List<string> entries, string prefix)
        {
            foreach (string e in entries)
                if (e.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Ports of all stored instances are excluded, whether or not they are running.
        /// </summary>
        static int FindFreePort()
        {
            HashSet<int> used = new HashSet<int>();
            if (ServerStore.Current != null && ServerStore.Current.Servers != null)
                foreach (ELTARO.Models.ServerInstance s in ServerStore.Current.Servers) used.Add(s.Port);
            // Scans 25565 to 25599; the first port that can briefly bind a loopback listener is
            // returned.
            for (int p = 25565; p < 25600; p++)
            {
                if (used.Contains(p)) continue;
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Loopback, p);
                    l.Start();
                    l.Stop();
                    return p;
                }
                catch { continue; }
            }
            // If every port in range is taken, the default is returned anyway.
            return 25565;
        }

        /// <summary>
        /// Examples: "1.16.5" gives 8, "1.18.2" gives 17, "1.20.5" gives 21, "24.1" gives 21, and
        /// an empty or unknown version gives 17.
        /// </summary>
        internal static int GuessJavaMajor(string mcVersion)
        {
            if (string.IsNullOrEmpty(mcVersion) || mcVersion == "未知") return 17;
            string[] p = mcVersion.Split('.');
            int major = 1, minor = 0, patch = 0;
            // TryParse sets its output to 0 on failure, so a non-numeric first part leaves major
            // at 0 and also yields 21.
            if (p.Length > 0) int.TryParse(p[0], out major);
            if (p.Length > 1) int.TryParse(p[1], out minor);
            if (p.Length > 2) int.TryParse(p[2], out patch);
            if (major != 1) return 21;
            if (minor >= 21 || (minor == 20 && patch >= 5)) return 21;
            if (minor >= 17) return 17;
            return 8;
        }

        /// <summary>根据游戏版本要求自动匹配可用 Java，本地没有合适的版本时使用系统中最合适的 Java 并给出提示。</summary>
        static void ConfigureJava(ELTARO.Models.ServerInstance inst, int needJava, ref string warning)
        {
            // A bundled Java under ELTARO\Java that satisfies needJava wins outright, and no
            // warning is added.
            string local = FindLocalJava(needJava);
            if (local != null)
            {
                inst.JavaPath = local;
                return;
            }
            // JavaManager.FindBest gives the system-wide pick; if its Major is below needJava, it
            // is still used, but a warning is added.
            ELTARO.Models.JavaInfo found = JavaManager.FindBest(null);
            if (found == null)
            {
                warning = AddWarning(warning, "未检测到可用的 Java，请先在高级设置中指定。");
                return;
            }
            inst.JavaPath = found.Path;
            if (needJava > 0 && found.Major < needJava)
                warning = AddWarning(warning, "该服务端需要 Java " + needJava + "，当前最高为 Java " + found.Major + "，请在高级设置中下载 Java " + needJava + "。");
        }

        /// <summary>
        /// Returns null when needJava is 0 or less, or when the Java folder is missing.
        /// </summary>
        static string FindLocalJava(int needJava)
        {
            if (needJava <= 0) return null;
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ELTARO", "Java");
            if (!Directory.Exists(baseDir)) return null;
            string best = null;
            int bestMajor = int.MaxValue;
            try
            {
                foreach (string d in Directory.GetDirectories(baseDir))
                {
                    int major;
                    // Only subfolders named by a plain major number count, such as "17" or "21".
                    if (!int.TryParse(Path.GetFileName(d), out major)) continue;
                    // Keeps the smallest major that is at least needJava. With folders 8, 17 and
                    // 21 and a need of 17, the result is 17's executable.
                    if (major < needJava || major >= bestMajor) continue;
                    string exe = JavaManager.FindJavaExe(d);
                    if (exe != null)
                    {
                        best = exe;
                        bestMajor = major;
                    }
                }
            }
            catch { }
            return best;
        }

        /// <summary>
        /// Joins messages with newlines, so several warnings arrive in one string.
        /// </summary>
        static string AddWarning(string current, string message)
        {
            return string.IsNullOrEmpty(current) ? message : current + "\n" + message;
        }
    }
}
