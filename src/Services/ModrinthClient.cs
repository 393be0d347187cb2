/*
 * Searches Modrinth for mods or plugins, reads project details and version lists, and installs the
 * chosen file into the server's plugins or mods folder. Every API call goes through GetJsonAsync,
 * which tries the direct address first and then each mirror, with a separate timeout per attempt.
 * JSON is read through the Json helpers into ModEntry, ModProject and ModVersion objects for the
 * UI. Installation picks a file, downloads it to a uniquely named temporary file with the mirrors
 * tried first, then swaps it into place under a per-path lock, keeping the previous file as
 * ".bak". ListInstalled and Toggle manage ".jar" and ".jar.disabled" files in the same folders.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>单个 Mod/插件条目（搜索结果与安装时的目标）。</summary>
    public class ModEntry : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// These are backing fields for bound properties. Their setters return early when the value
        /// is unchanged, so no redundant change notifications are raised.
        /// </summary>
        private bool _selected;
        private bool _installing;
        private bool _installed;

        public string Id { get; set; }
        public string Slug { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string IconUrl { get; set; }
        public string CategoriesText { get; set; }
        /// <summary>搜索结果上的加载器适配标签。</summary>
        public string LoadersText { get; set; }
        public long Downloads { get; set; }
        public bool IsPlugin { get; set; }
        public string Source { get; set; }

        public bool Selected
        {
            get { return _selected; }
            set { if (_selected == value) return; _selected = value; Raise("Selected"); }
        }
        /// <summary>正在下载（卡片按钮显示「下载中」、禁用）。</summary>
        public bool Installing
        {
            get { return _installing; }
            // InstallText and InstallEnabled are computed from this flag, so they must be raised
            // too or the card button would not refresh.
            set { if (_installing == value) return; _installing = value; Raise("Installing"); Raise("InstallText"); Raise("InstallEnabled"); }
        }
        /// <summary>已安装（卡片按钮显示「已安装」）。</summary>
        public bool Installed
        {
            get { return _installed; }
            // Only InstallText depends on this flag.
            set { if (_installed == value) return; _installed = value; Raise("InstallText"); }
        }
        /// <summary>卡片按钮上的文案。</summary>
        public string InstallText
        {
            // The Installing state takes precedence, so a card that is both installed and
            // downloading shows "下载中".
            get { if (_installing) return "下载中"; if (_installed) return "已安装"; return "安装"; }
        }
        public bool InstallEnabled { get { return !_installing; } }
        private void Raise(string n) { var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Any value other than "curseforge", including null, is displayed as Modrinth.
        /// </summary>
        public string SourceText { get { return string.Equals(Source, ModrinthClient.SourceCurseForge, StringComparison.OrdinalIgnoreCase) ? "CurseForge" : "Modrinth"; } }

        public string DownloadText { get { return CountText(Downloads); } }

        public string KindText { get { return IsPlugin ? "插件" : "模组"; } }

        public string Initial
        {
            get { return string.IsNullOrEmpty(Title) ? "?" : Title.Substring(0, 1).ToUpperInvariant(); }
        }

        internal static string CountText(long n)
        {
            // 1,234,567 gives "1.2M" and 2,345 gives "2K". These two branches format with the
            // current culture, while smaller counts use the invariant culture.
            if (n >= 1000000) return (n / 1000000.0).ToString("0.0") + "M";
            if (n >= 1000) return (n / 1000.0).ToString("0") + "K";
            return n.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class ModProject
    {
        public string Id { get; set; }
        public string Slug { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Body { get; set; }
        public string IconUrl { get; set; }
        public string CategoriesText { get; set; }
        public long Downloads { get; set; }
        public bool IsPlugin { get; set; }
        public string Source { get; set; }
        public string SourceText { get { return string.Equals(Source, ModrinthClient.SourceCurseForge, StringComparison.OrdinalIgnoreCase) ? "CurseForge" : "Modrinth"; } }
        public string DownloadText { get { return ModEntry.CountText(Downloads); } }

        public string Initial
        {
            get { return string.IsNullOrEmpty(Title) ? "?" : Title.Substring(0, 1).ToUpperInvariant(); }
        }
    }

    public class ModVersion
    {
        public string Id { get; set; }
        public string VersionNumber { get; set; }
        public string VersionType { get; set; }
        public string GameVersionsText { get; set; }
        public string LoadersText { get; set; }
        public string MetaText { get; set; }
        public string Url { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public long Downloads { get; set; }
        public DateTime Published { get; set; }
        /// <summary>
        /// Only "beta" and "alpha" are recognised, case-insensitively. Every other value, including
        /// null, is shown as a release.
        /// </summary>
        public string TypeText
        {
            get
            {
                if (string.Equals(VersionType, "beta", StringComparison.OrdinalIgnoreCase)) return "测试版";
                if (string.Equals(VersionType, "alpha", StringComparison.OrdinalIgnoreCase)) return "内测版";
                return "正式版";
            }
        }
        public string CompatText
        {
            get
            {
                // For example, GameVersionsText "1.20.1" with LoadersText "fabric" gives "游戏
                // 1.20.1 · fabric".
                string game = string.IsNullOrEmpty(GameVersionsText) ? "游戏版本未知" : "游戏 " + GameVersionsText;
                return string.IsNullOrEmpty(LoadersText) ? game : game + " · " + LoadersText;
            }
        }
    }

    /// <summary>一次给下载服务筛好的文件。</summary>
    public class ModFile
    {
        public string Url { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public string VersionName { get; set; }
    }

    /// <summary>
    /// Modrinth 公开 API（无需密钥、可匿名访问），固定走 https://api.modrinth.com/v2，失败时改用国内镜像。
    /// 文件落点：插件 → plugins，模组 → mods。文件下载国内镜像优先，原始地址最后回退。
    /// </summary>
    public static class ModrinthClient
    {
        public const string SourceModrinth = "modrinth";
        public const string SourceCurseForge = "curseforge";
        /// <summary>
        /// This is the base for every API path. GetJsonAsync prepends it before collecting mirror
        /// candidates for the full URL.
        /// </summary>
        private const string Api = "https://api.modrinth.com/v2";

        /// <summary>返回某加载器所属的兼容体系；未知加载器返回 null。</summary>
        public static string[] CompatibleFamily(string loader)
        {
            // A null loader is treated as empty and returns null. Any Bukkit-line server maps to
            // the whole Bukkit family, including "bukkit" itself, so plugins written for any
            // member are accepted.
            switch ((loader ?? "").ToLowerInvariant())
            {
                case "paper": case "purpur": case "folia": case "leaves": case "spigot": return new[] { "paper", "purpur", "folia", "leaves", "spigot", "bukkit" };
                case "velocity": case "waterfall": case "bungeecord": return new[] { "velocity", "waterfall", "bungeecord" };
                case "fabric": return new[] { "fabric" };
                case "forge": return new[] { "forge" };
                case "neoforge": return new[] { "neoforge" };
                case "quilt": return new[] { "quilt" };
                default: return null;
            }
        }

        /// <summary>
        /// Builds the card's loader label. Only known loader names are kept from the categories,
        /// without case-insensitive duplicates, then narrowed to the selected loader's family when
        /// possible, and at most three are shown. For example, categories
        /// ["fabric","forge","quilt","utility"] give "fabric" with loader "fabric", and "fabric ·
        /// forge · quilt" with no loader.
        /// </summary>
        public static string CompatibleLoadersText(IList<string> categories, string selectedLoader)
        {
            var values = new List<string>();
            if (categories != null)
                foreach (string c in categories)
                    if (!string.IsNullOrEmpty(c) && Array.IndexOf(KnownLoaders, c.ToLowerInvariant()) >= 0 && !ContainsIgnoreCase(values, c)) values.Add(c);
            string[] family = CompatibleFamily(selectedLoader);
            if (family != null && values.Count > 0)
            {
                var filtered = new List<string>();
                foreach (string c in values) if (Array.IndexOf(family, c.ToLowerInvariant()) >= 0) filtered.Add(c);
                // If no category belongs to the family, the unfiltered list is kept rather than
                // showing "通用".
                if (filtered.Count > 0) values = filtered;
            }
            if (values.Count == 0) return "通用";
            return string.Join(" · ", values.Count > 3 ? values.GetRange(0, 3).ToArray() : values.ToArray());
        }

        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            foreach (string item in list) if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Anything that is not a list gives an empty result. Items that are null or convert to an
        /// empty string are skipped.
        /// </summary>
        private static List<string> StringList(object value)
        {
            var result = new List<string>();
            IList list = value as IList;
            if (list == null) return result;
            foreach (object item in list)
            {
                string s = Convert.ToString(item, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(s)) result.Add(s);
            }
            return result;
        }

        /// <summary>按服务端选择查询用的加载器：插件按插件体系（默认 spigot），模组按 Mod 加载器（未知则不过滤）。</summary>
        public static string LoaderFor(ServerInstance inst, bool plugin)
        {
            // inst is dereferenced, so it must not be null. A missing SoftwareId is treated as
            // empty.
            string sw = (inst.SoftwareId ?? "").ToLowerInvariant();
            // Unknown software falls back to "spigot". "leaves" queries as "paper", and "arclight"
            // queries as "spigot" for plugins and as "forge" for mods.
            if (plugin) return sw == "purpur" ? "purpur" : sw == "spigot" ? "spigot" : sw == "arclight" ? "spigot" : sw == "paper" ? "paper" : sw == "folia" ? "folia" : sw == "leaves" ? "paper" : sw == "velocity" ? "velocity" : sw == "waterfall" ? "waterfall" : "spigot";
            // A null result means the mod search is not filtered by loader.
            return sw == "neoforge" ? "neoforge" : sw == "forge" ? "forge" : sw == "arclight" ? "forge" : sw == "fabric" ? "fabric" : null;
        }

        public static async Task<List<ModEntry>> SearchAsync(string query, bool plugin, string mcVersion, string loader, CancellationToken ct)
        {
            var facets = new List<string>();
            // Each facet is its own single-element inner array, so the project type, game version
            // and loader conditions all have to match together.
            facets.Add("[\"project_type:" + (plugin ? "plugin" : "mod") + "\"]");
            if (!string.IsNullOrEmpty(mcVersion)) facets.Add("[\"versions:" + mcVersion + "\"]");
            if (!string.IsNullOrEmpty(loader)) facets.Add("[\"categories:" + loader + "\"]");
            string facetStr = "[" + string.Join(",", facets) + "]";
            // An empty query sorts by download count. Otherwise results are ranked by relevance.
            // At most 24 hits are requested.
            string index = string.IsNullOrWhiteSpace(query) ? "downloads" : "relevance";
            string json = await GetJsonAsync("/search?query=" + Uri.EscapeDataString(query ?? "") + "&limit=24&index=" + index + "&facets=" + Uri.EscapeDataString(facetStr), ct).ConfigureAwait(false);
            object rootObject = Json.Parse(json);
            IList hits = Json.Get(rootObject, "hits") as IList;
            var result = new List<ModEntry>();
            if (hits == null) return result;
            foreach (object h in hits)
            {
                List<string> categories = StringList(Json.Get(h, "categories"));
                // Hits are checked again locally, and any hit whose categories do not name the
                // loader, compared without case, is dropped.
                if (!string.IsNullOrEmpty(loader) && !ContainsIgnoreCase(categories, loader)) continue;
                result.Add(new ModEntry
                {
                    Id = Json.Str(h, "project_id") ?? Json.Str(h, "slug"),
                    Slug = Json.Str(h, "slug"),
                    Title = Json.Str(h, "title") ?? "未命名",
                    Description = Json.Str(h, "description") ?? "",
                    IconUrl = Json.Str(h, "icon_url"),
                    CategoriesText = JoinArray(Json.Get(h, "categories"), 3, " · "),
                    LoadersText = CompatibleLoadersText(categories, loader),
                    Downloads = (long)ParseNum(Json.Get(h, "downloads")),
                    IsPlugin = plugin,
                    Source = SourceModrinth
                });
            }
            return result;
        }

        public static async Task<ModProject> GetProjectAsync(ModEntry entry, CancellationToken ct)
        {
            // The id is preferred over the slug. If both are missing, the method throws before any
            // request is made.
            string id = !string.IsNullOrEmpty(entry.Id) ? entry.Id : entry.Slug;
            if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("缺少项目 ID。");
            string json = await GetJsonAsync("/project/" + Uri.EscapeDataString(id), ct).ConfigureAwait(false);
            object root = Json.Parse(json);
            // Fields missing from the response fall back to the values already known from the
            // search entry.
            return new ModProject
            {
                Id = Json.Str(root, "id") ?? id,
                Slug = Json.Str(root, "slug") ?? entry.Slug ?? id,
                Title = Json.Str(root, "title") ?? entry.Title,
                Description = Json.Str(root, "description") ?? entry.Description,
                Body = Json.Str(root, "body") ?? "",
                IconUrl = Json.Str(root, "icon_url"),
                CategoriesText = JoinArray(Json.Get(root, "categories"), 5, " · "),
                Downloads = (long)ParseNum(Json.Get(root, "downloads")),
                IsPlugin = entry.IsPlugin,
                Source = string.IsNullOrEmpty(entry.Source) ? SourceModrinth : entry.Source
            };
        }

        public static async Task<List<ModVersion>> GetVersionsAsync(ModProject project, string mcVersion, string loader, CancellationToken ct)
        {
            string id = !string.IsNullOrEmpty(project.Id) ? project.Id : project.Slug;
            string path = "/project/" + Uri.EscapeDataString(id) + "/version";
            var param = new List<string>();
            // The same version query is used by BestFileAsync. The filters are sent as JSON-array
            // parameters built by ArrayParam.
            if (!string.IsNullOrEmpty(loader)) param.Add(ArrayParam("loaders", loader));
            if (!string.IsNullOrEmpty(mcVersion)) param.Add(ArrayParam("game_versions", mcVersion));
            if (param.Count > 0) path += "?" + string.Join("&", param);
            string json = await GetJsonAsync(path, ct).ConfigureAwait(false);
            IList list = Json.Parse(json) as IList;
            var result = new List<ModVersion>();
            // A response that is not an array gives an empty list. Versions without a usable file
            // are left out by ToVersion.
            if (list == null) return result;
            foreach (object v in list)
            {
                ModVersion item = ToVersion(v);
                if (item != null) result.Add(item);
            }
            return result;
        }

        public static async Task<ModFile> BestFileAsync(ModEntry entry, string mcVersion, string loader, CancellationToken ct)
        {
            // The slug is tried first and the id is the fallback, which is the opposite order to
            // GetProjectAsync.
            string path = "/project/" + Uri.EscapeDataString(entry.Slug ?? entry.Id) + "/version";
            var param = new List<string>();
            if (!string.IsNullOrEmpty(loader)) param.Add(ArrayParam("loaders", loader));
            if (!string.IsNullOrEmpty(mcVersion)) param.Add(ArrayParam("game_versions", mcVersion));
            if (param.Count > 0) path += "?" + string.Join("&", param);
            string json = await GetJsonAsync(path, ct).ConfigureAwait(false);
            object root = Json.Parse(json);
            IList list = root as IList;
            // An empty list is reported as having no version for mcVersion, even when the real
            // cause is the loader filter.
            if (list == null || list.Count == 0) throw new InvalidOperationException("该项目没有适配 " + mcVersion + " 的版本。");
            // The first version, in response order, that has a usable file wins, and later
            // versions are not considered.
            foreach (object v in list)
            {
                ModFile f = PrimaryFile(v);
                if (f != null) return f;
            }
            throw new InvalidOperationException("未找到可下载文件。");
        }

        public static string TargetDir(ServerInstance inst, bool plugin)
        {
            // A null Directory yields a relative "plugins" or "mods" path.
            return Path.Combine(inst.Directory ?? "", (plugin ? "plugins" : "mods"));
        }

        /// <summary>按游戏版本与加载器挑选最合适的文件并安装。</summary>
        public static async Task<string> InstallAsync(ModEntry entry, ServerInstance inst, string mcVersion, string loader, IProgress<DlProgress> progress, IProgress<string> log = null, CancellationToken ct = default(CancellationToken))
        {
            ModFile file = await BestFileAsync(entry, mcVersion, loader, ct).ConfigureAwait(false);
            return await InstallFileAsync(entry.Title, entry.IsPlugin, file, inst, progress, log, ct).ConfigureAwait(false);
        }

        /// <summary>安装指定的版本文件。</summary>
        public static async Task<string> InstallVersionAsync(ModProject project, ModVersion version, ServerInstance inst, IProgress<DlProgress> progress, IProgress<string> log = null, CancellationToken ct = default(CancellationToken))
        {
            ModFile file = new ModFile { Url = version.Url, FileName = version.FileName, Size = version.Size, VersionName = version.VersionNumber };
            return await InstallFileAsync(project.Title, project.IsPlugin, file, inst, progress, log, ct).ConfigureAwait(false);
        }

        public static async Task<string> InstallFileAsync(string title, bool plugin, ModFile file, ServerInstance inst, IProgress<DlProgress> progress, IProgress<string> log, CancellationToken ct)
        {
            string dir = TargetDir(inst, plugin);
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, file.FileName);
            // Throws when FileName resolves outside the folder, for example "../x.jar", so nothing
            // is written elsewhere.
            EnsureInsideDir(dir, dest, file.FileName);

            if (log != null) log.Report("正在下载 " + title + " " + file.VersionName);

            // 国内镜像优先，原始地址最后回退
            var urls = new List<string>();
            // Unlike GetJsonAsync, file downloads try the mirrors first and use the original URL
            // only as the final fallback.
            urls.AddRange(Mirrors.DomesticCandidates(file.Url));
            urls.Add(file.Url);
            // The GUID makes each download's temporary file unique, so concurrent installs of the
            // same file never write to the same ".part". Only the final move is serialised.
            string temp = dest + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                // On failure or cancellation the partial file is deleted and the original
                // exception is rethrown.
                await FastDownload.DownloadAsync(urls, temp, progress, ct, 8).ConfigureAwait(false);
            }
            catch
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                throw;
            }

            // One semaphore per lower-cased destination path is created on first use and then
            // reused. It keeps two installs of the same file from interleaving the backup and move
            // steps.
            var gate = PathGates.GetOrAdd(dest.ToLowerInvariant(), delegate { return new SemaphoreSlim(1, 1); });
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The current file is renamed to ".bak", replacing any older backup. If the rename
                // fails, the failure is ignored, and the move below then finds the destination
                // occupied, throws, and the temporary file is removed.
                if (File.Exists(dest))
                {
                    try
                    {
                        string oldJar = dest + ".bak";
                        if (File.Exists(oldJar)) File.Delete(oldJar);
                        File.Move(dest, oldJar);
                    }
                    catch { }
                }
                File.Move(temp, dest);
            }
            catch
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                throw;
            }
            finally { gate.Release(); }
            // The log is written only after the lock has been released and the file is in place.
            if (log != null) log.Report("已安装 " + file.FileName + " → " + (plugin ? "plugins" : "mods"));
            return dest;
        }

        /// <summary>列出某台服务器（目录）里已安装的模组/插件文件（.jar 或已禁用的 .jar.disabled）。</summary>
        public static List<string> ListInstalled(ServerInstance inst, bool plugin)
        {
            string dir = TargetDir(inst, plugin);
            var result = new List<string>();
            // A missing folder means nothing is installed. It is not treated as an error.
            if (!Directory.Exists(dir)) return result;
            try
            {
                // Only file names are returned, not full paths. An I/O error is swallowed and
                // returns whatever was collected up to that point.
                foreach (string f in Directory.GetFiles(dir))
                {
                    string n = Path.GetFileName(f);
                    if (n.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ||
                        n.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                        result.Add(n);
                }
            }
            catch { }
            return result;
        }

        /// <summary>启用或禁用某个已安装的文件（加/去 .disabled 后缀）。</summary>
        public static string Toggle(ServerInstance inst, bool plugin, string fileName, bool enable)
        {
            string dir = TargetDir(inst, plugin);
            string src = Path.Combine(dir, fileName);
            // Enabling strips ".disabled" and disabling appends it unless it is already there. For
            // example, "a.jar.disabled" with enable=true becomes "a.jar".
            string dest = enable
                ? (src.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? src.Substring(0, src.Length - ".disabled".Length) : src)
                : (src.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? src : src + ".disabled");
            // When the source file does not exist, nothing is moved, but the name the file would
            // have had is still returned.
            if (File.Exists(src)) File.Move(src, dest);
            return Path.GetFileName(dest);
        }

        /// <summary>把 Modrinth 的 body（Markdown，可能裹在 HTML 里）转成纯文本，便于截断/滚动展示。</summary>
        public static string PlainText(string markdown)
        {
            if (string.IsNullOrEmpty(markdown)) return "";
            string s = markdown;
            // Images are removed before links are unwrapped. Otherwise "![logo](a.png)" would
            // match the link pattern and leave "!logo" behind.
            s = Regex.Replace(s, @"!\[[^\]]*\]\([^)]*\)", "");
            // A link keeps only its text, so "[Wiki](url)" becomes "Wiki".
            s = Regex.Replace(s, @"\[([^\]]+)\]\([^)]*\)", "$1");
            // Line and paragraph breaks are turned into newlines before the general tag strip
            // below, which would otherwise delete them.
            s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</p\s*>", "\n\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]+>", "");
            // The fence line and any language tag after it are removed, while the code inside
            // stays.
            s = Regex.Replace(s, @"```[^\n]*\n?", "");
            s = s.Replace("```", "");
            s = Regex.Replace(s, @"^\s{0,3}#{1,6}\s*", "", RegexOptions.Multiline);
            // 下划线只在词边界上算强调，snake_case 之类的名字保持原样
            s = Regex.Replace(s, @"\*\*(.*?)\*\*|(?<!\w)__(.*?)__(?!\w)", "$1$2");
            s = Regex.Replace(s, @"\*(.*?)\*|(?<!\w)_(.*?)_(?!\w)", "$1$2");
            s = s.Replace("`", "");
            // List markers at the start of a line become bullets. For example, "- item" becomes "•
            // item".
            s = Regex.Replace(s, @"^\s*[-*+]\s+", "• ", RegexOptions.Multiline);
            // Runs of three or more newlines left behind by the removals are collapsed to one
            // blank line.
            s = Regex.Replace(s, @"\n{3,}", "\n\n");
            // Entities are decoded last, so text such as "&lt;b&gt;" becomes a literal "<b>"
            // instead of being stripped as a tag.
            s = s.Replace("&amp;", "&").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&#39;", "'");
            // 过长的介绍统一截断
            if (s.Length > 12000) s = s.Substring(0, 12000) + "\n\n…（介绍过长，已截断）";
            return s.Trim();
        }

        // ===== 内部 =====

        // 单个候选地址的请求超时。
        private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(25);

        // 同一目标路径（不区分大小写）的文件替换互斥。
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> PathGates = new ConcurrentDictionary<string, SemaphoreSlim>();

        // 目标文件必须落在安装目录之内。
        private static void EnsureInsideDir(string dir, string path, string fileName)
        {
            // A trailing separator is added so that a sibling folder such as "mods2" does not pass
            // as being inside "mods". The comparison ignores case.
            string baseFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("文件名无效：" + fileName);
        }

        private static async Task<string> GetJsonAsync(string pathAndQuery, CancellationToken ct)
        {
            string url = Api + pathAndQuery;
            // The direct API is tried first and the mirror rewrites after it, which is the reverse
            // of the order used for file downloads.
            var candidates = new List<string> { url };
            candidates.AddRange(Mirrors.DomesticCandidates(url));
            Exception last = null;
            foreach (string candidate in candidates)
            {
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    attempt.CancelAfter(AttemptTimeout);
                    try { return await FastDownload.GetStringAsync(candidate, attempt.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException)
                    {
                        if (ct.IsCancellationRequested) throw; // 外部取消时传播；自身超时记为 TimeoutException 并尝试下一个候选
                        last = new TimeoutException("Modrinth 请求超时");
                    }
                    catch (Exception ex) { last = ex; }
                }
            }
            // Reached only after every candidate has failed. The last failure is kept as the inner
            // exception.
            throw new InvalidOperationException("无法连接 Modrinth：" + (last != null ? last.Message : "未知错误"), last);
        }

        private static ModVersion ToVersion(object v)
        {
            ModFile f = PrimaryFile(v);
            if (f == null) return null;
            // An unparsable or missing date gives DateTime.MinValue, which leaves the date out of
            // MetaText.
            DateTime published = ParseDate(Json.Str(v, "date_published"));
            long downloads = (long)ParseNum(Json.Get(v, "downloads"));
            // MetaText joins the available pieces with " · ": the local date as yyyy-MM-dd, the
            // download count with "次下载", and the size. Zero values are left out.
            var meta = new List<string>();
            if (published != DateTime.MinValue) meta.Add(published.ToString("yyyy-MM-dd"));
            if (downloads > 0) meta.Add(ModEntry.CountText(downloads) + " 次下载");
            if (f.Size > 0) meta.Add(Web.Human(f.Size));
            return new ModVersion
            {
                Id = Json.Str(v, "id"),
                VersionNumber = Json.Str(v, "version_number") ?? Json.Str(v, "name") ?? f.FileName,
                VersionType = Json.Str(v, "version_type"),
                GameVersionsText = JoinArray(Json.Get(v, "game_versions"), 6, ", "),
                LoadersText = JoinArray(Json.Get(v, "loaders"), 4, ", "),
                MetaText = string.Join(" · ", meta.ToArray()),
                Downloads = downloads,
                Size = f.Size,
                Published = published,
                Url = f.Url,
                FileName = f.FileName
            };
        }

        private static ModFile PrimaryFile(object version)
        {
            IList files = Json.Get(version, "files") as IList;
            if (files == null || files.Count == 0) return null;
            object chosen = null;
            // The file marked primary is preferred. Otherwise the first file is used.
            foreach (object f in files) if (IsTrue(Json.Get(f, "primary"))) { chosen = f; break; }
            if (chosen == null) chosen = files[0];
            string url = Json.Str(chosen, "url"), name = Json.Str(chosen, "filename");
            // A file without a URL or a file name cannot be installed, so the whole version is
            // treated as having no file.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(name)) return null;
            return new ModFile { Url = url, FileName = name, Size = (long)ParseNum(Json.Get(chosen, "size")), VersionName = Json.Str(version, "version_number") ?? Json.Str(version, "name") };
        }

        private static string ArrayParam(string name, string value)
        {
            // Only the quoted value is escaped. ("loaders", "fabric") gives
            // loaders=[%22fabric%22].
            return name + "=[" + Uri.EscapeDataString("\"" + value + "\"") + "]";
        }

        private static string JoinArray(object value, int max, string separator)
        {
            IList list = value as IList;
            if (list == null) return "";
            var sb = new StringBuilder();
            int count = 0;
            foreach (object item in list)
            {
                string s = Convert.ToString(item, CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(s)) continue;
                // Once max items have been written, the rest are summarised as " +N", where N is
                // list.Count minus the number shown. For example, five items with max 3 give "a ·
                // b · c +2". Empty items are skipped before the limit is reached, but they still
                // count toward N.
                if (count == max) { sb.Append(" +").Append(list.Count - count); break; }
                if (count > 0) sb.Append(separator);
                sb.Append(s);
                count++;
            }
            return sb.ToString();
        }

        private static DateTime ParseDate(string s)
        {
            DateTime d;
            // A timestamp without a zone is taken as UTC and then converted to local time. Failure
            // returns MinValue.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                return d.ToLocalTime();
            return DateTime.MinValue;
        }

        private static bool IsTrue(object o)
        {
            if (o == null) return false;
            if (o is bool) return (bool)o;
            // Besides real booleans, only the text "true", compared without case, counts as true.
            return string.Equals(Convert.ToString(o), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static double ParseNum(object o)
        {
            if (o == null) return 0;
            double d;
            // Anything missing or non-numeric reads as 0. Callers cast the result to long, which
            // drops the fraction.
            return double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        /// <summary>分类标签中被视为加载器/插件体系的名称。</summary>
        private static readonly string[] KnownLoaders = { "bukkit", "spigot", "paper", "purpur", "folia", "leaves", "velocity", "waterfall", "bungeecord", "fabric", "forge", "neoforge", "quilt", "sponge" };
    }
}
