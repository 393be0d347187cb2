/*
 * Turns each server type's remote metadata into a list of VersionEntry items and, for a chosen
 * entry, into a DownloadPlan with a file name, a URL and sometimes a fallback URL. Callers first
 * list versions and then pass one entry back to a PlanAsync method. The Forge, NeoForge and
 * Arclight resolvers store the loader version or release tag in VersionEntry.Loader while listing
 * and read it back when planning. Several resolvers read their source list back to front or keep
 * only the first entry for each game version. VanillaResolver holds the Mojang manifest in a
 * static cache, which SpigotResolver reuses through its version list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>
    /// Turns Forge or NeoForge Maven metadata into one entry per game version and builds
    /// installer-jar plans from the chosen loader version.
    /// </summary>
    public static class ForgeResolver
    {
        const string ForgeMeta = "https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml";
        const string NeoMeta = "https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml";
        const string NeoMetaMirror = "https://bmclapi2.bangbang93.com/maven/net/neoforged/neoforge/maven-metadata.xml";

        /// <summary>
        /// Tries the mirror's copy first and falls back to the official Maven on any exception; a
        /// failure there propagates to the caller.
        /// </summary>
        public static async Task<string> GetNeoMetadataAsync()
        {
            try { return await Web.GetStringAsync(NeoMetaMirror).ConfigureAwait(false); }
            catch { return await Web.GetStringAsync(NeoMeta).ConfigureAwait(false); }
        }

        public static async Task<List<VersionEntry>> VersionsAsync(string kind)
        {
            // Any kind other than "neoforge", in any case, is treated as Forge.
            bool neo = kind.Equals("neoforge", StringComparison.OrdinalIgnoreCase);
            string xml = neo ? await GetNeoMetadataAsync().ConfigureAwait(false)
                             : await Web.GetStringAsync(ForgeMeta).ConfigureAwait(false);
            var doc = XDocument.Parse(xml);
            // Takes every version element anywhere in the XML, trimmed, with blank ones dropped.
            var versions = doc.Descendants("version").Select(e => e.Value.Trim()).Where(s => s.Length > 0).ToList();

            var result = new List<VersionEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walks from the last element to the first. Because seen keeps only the first hit for
            // each game version, the entry kept is the one listed latest in the metadata. For
            // example, of 1.20.1-47.1.0 and a later-listed 1.20.1-47.2.0, only 47.2.0 remains.
            for (int i = versions.Count - 1; i >= 0; i--)
            {
                string raw = versions[i];
                if (!TrySplit(raw, neo, out string mc, out string loader)) continue;
                if (!seen.Add(mc)) continue;
                // The loader label carries a "forge " or "neoforge " prefix, which PlanAsync
                // removes again.
                result.Add(new VersionEntry(mc, "release") { Loader = (neo ? "neoforge " : "forge ") + loader });
            }
            return result;
        }

        static bool TrySplit(string raw, bool neo, out string mc, out string loader)
        {
            mc = null; loader = null;
            if (string.IsNullOrEmpty(raw)) return false;
            int dash = raw.IndexOf('-');
            // A dashed id such as "1.20.1-47.2.0" splits at the first dash into game "1.20.1" and
            // loader "47.2.0". The game part must start with a digit.
            if (dash > 0)
            {
                mc = raw.Substring(0, dash);
                loader = raw.Substring(dash + 1);
                return mc.Length > 0 && loader.Length > 0 && char.IsDigit(mc[0]);
            }
            // Without a dash, only NeoForge ids are accepted, and their first two numbers give the
            // game version.
            if (!neo) return false;
            string[] p = raw.Split('.');
            if (p.Length >= 2 && int.TryParse(p[0], out int head) && int.TryParse(p[1], out int sub))
            {
                // "20.4.237" gives "1.20.4", and "21.0.167" gives "1.21" because a zero second
                // number is left out. A first number of 26 or more loses the "1." prefix, so
                // "26.1.0" gives "26.1". The loader is always the whole id.
                mc = head < 26 ? (sub == 0 ? "1." + head : "1." + head + "." + sub) : head + "." + sub;
                loader = raw;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the plan synchronously and returns an already completed task.
        /// </summary>
        public static Task<DownloadPlan> PlanAsync(string kind, VersionEntry v, IProgress<string> log)
        {
            bool neo = kind.Equals("neoforge", StringComparison.OrdinalIgnoreCase);
            // Removes the prefix added when listing; a missing or empty loader version throws.
            string ld = v.Loader == null ? null : v.Loader.Replace(neo ? "neoforge " : "forge ", "");
            if (string.IsNullOrEmpty(ld)) throw new InvalidOperationException("缺少加载器版本号。");

            string primary, fileName, fallback;
            if (neo)
            {
                // NeoForge uses the mirror as its primary URL and the official Maven as its
                // fallback. Forge below does the reverse.
                primary = "https://bmclapi2.bangbang93.com/maven/net/neoforged/neoforge/" + ld + "/neoforge-" + ld + "-installer.jar";
                fileName = "neoforge-" + ld + "-installer.jar";
                fallback = "https://maven.neoforged.net/releases/net/neoforged/neoforge/" + ld + "/neoforge-" + ld + "-installer.jar";
            }
            else
            {
                // Forge artifacts are versioned as game-loader; for example, Id "1.20.1" with
                // loader "47.2.0" gives forge-1.20.1-47.2.0-installer.jar.
                string combo = v.Id + "-" + ld;
                primary = "https://maven.minecraftforge.net/net/minecraftforge/forge/" + combo + "/forge-" + combo + "-installer.jar";
                fileName = "forge-" + combo + "-installer.jar";
                fallback = "https://bmclapi2.bangbang93.com/maven/net/minecraftforge/forge/" + combo + "/forge-" + combo + "-installer.jar";
            }
            if (log != null) log.Report((neo ? "NeoForge " : "Forge ") + v.Id + " / " + ld);
            return Task.FromResult(new DownloadPlan { FileName = fileName, Url = primary, FallbackUrl = fallback, IsInstaller = true, PostNote = "server" });
        }
    }

    /// <summary>
    /// Lists releases from the GitHub releases API (up to 40 per request) and picks a jar asset
    /// from the release whose tag matches the chosen entry.
    /// </summary>
    public static class ArclightResolver
    {
        const string Api = "https://api.github.com/repos/IzzelAliz/Arclight/releases?per_page=40";

        public static async Task<List<VersionEntry>> VersionsAsync()
        {
            // A response that is not a JSON array gives an empty list.
            var list = await Web.GetJsonAsync(Api).ConfigureAwait(false) as IList;
            var result = new List<VersionEntry>();
            if (list == null) return result;
            var seen = new HashSet<string>();
            foreach (var rel in list)
            {
                string tag = Json.Str(rel, "tag_name");
                if (string.IsNullOrEmpty(tag)) continue;
                string mc = ExtractMc(tag);
                // Tags without a recognisable game version are skipped, and only the first release
                // for each game version in the API's order is kept. Its tag goes into Loader for
                // PlanAsync.
                if (mc == null || !seen.Add(mc)) continue;
                result.Add(new VersionEntry(mc, "release") { Loader = tag });
            }
            return result;
        }

        /// <summary>
        /// Splits the tag on '-' and '/' and returns the first piece that starts with "1.". For
        /// example, "x/1.20.1-y" gives "1.20.1". It returns null when no piece matches.
        /// </summary>
        internal static string ExtractMc(string tag)
        {
            var parts = tag.Split(new[] { '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
                if (p.StartsWith("1.") && p.Count(c => c == '.') >= 1) return p;
            return null;
        }

        public static async Task<DownloadPlan> PlanAsync(VersionEntry v, IProgress<string> log)
        {
            // Fetches the release list again and matches on the exact tag kept in Loader, not on
            // the game version.
            var list = await Web.GetJsonAsync(Api).ConfigureAwait(false) as IList;
            if (list == null) throw new InvalidOperationException("无法获取 Arclight 发布列表。");
            foreach (var rel in list)
            {
                string tag = Json.Str(rel, "tag_name");
                if (tag != v.Loader) continue;
                var assets = Json.Get(rel, "assets") as IList;
                if (assets == null) continue;
                foreach (var a in assets)
                {
                    string name = Json.Str(a, "name");
                    string url = Json.Str(a, "browser_download_url");
                    // The first .jar asset whose name does not contain "sources" is chosen.
                    // Releases without an assets list are passed over.
                    if (name != null && name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                        && !name.Contains("sources"))
                    {
                        if (log != null) log.Report("Arclight " + tag);
                        return new DownloadPlan { FileName = name, Url = url };
                    }
                }
            }
            // Reached when no release has that tag or none of its assets qualify.
            throw new InvalidOperationException("未找到 Arclight " + v.Id + " 的可下载文件。");
        }
    }

    /// <summary>
    /// Mojang 官方版本清单与原版服务端下载地址。清单在内存中缓存，ClearCache 后重新获取。
    /// </summary>
    public static class VanillaResolver
    {
        const string Manifest = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
        /// <summary>
        /// Cached "versions" array from the manifest; null means it has not been fetched yet or has
        /// been cleared.
        /// </summary>
        static IList _versions;

        public static void ClearCache() { _versions = null; }

        /// <summary>
        /// Returns the cached list when there is one, otherwise fetches the manifest and stores its
        /// versions array. A missing array is cached as an empty list, so later calls see no
        /// versions until ClearCache runs.
        /// </summary>
        static async Task<IList> ManifestVersionsAsync()
        {
            var cached = _versions;
            if (cached != null) return cached;
            var json = await Web.GetJsonAsync(Manifest).ConfigureAwait(false);
            cached = Json.Get(json, "versions") as IList ?? new List<object>();
            _versions = cached;
            return cached;
        }

        public static async Task<List<VersionEntry>> VersionsAsync()
        {
            var result = new List<VersionEntry>();
            foreach (var v in await ManifestVersionsAsync().ConfigureAwait(false))
            {
                string id = Json.Str(v, "id");
                // Entries without an id are skipped; the manifest's type string is passed through
                // as given.
                if (!string.IsNullOrEmpty(id)) result.Add(new VersionEntry(id, Json.Str(v, "type")));
            }
            return result;
        }

        /// <summary>
        /// 从版本 JSON 的 downloads.server.url 取官方地址，BMCLAPI 的版本直链作为备用；
        /// 官方信息获取失败时直接使用该直链。
        /// </summary>
        public static async Task<DownloadPlan> PlanAsync(VersionEntry ver, IProgress<string> log)
        {
            string fileName = "minecraft_server." + ver.Id + ".jar";
            string mirror = Mirrors.VersionServerUrl(ver.Id);
            string url = null;
            try
            {
                // The manifest entry with this id points to a version JSON whose
                // downloads.server.url is the official jar. Any exception in this block is logged
                // and leaves url null.
                foreach (var v in await ManifestVersionsAsync().ConfigureAwait(false))
                {
                    if (Json.Str(v, "id") != ver.Id) continue;
                    var detail = await Web.GetJsonAsync(Json.Str(v, "url")).ConfigureAwait(false);
                    url = Json.Str(Json.Get(Json.Get(detail, "downloads"), "server"), "url");
                    break;
                }
            }
            catch (Exception ex) { if (log != null) log.Report("官方版本信息获取失败，改用镜像：" + ex.Message); }
            if (log != null) log.Report("Minecraft " + ver.Id + " 原版服务端");
            // With no official URL, because the id is missing, there is no server download, or a
            // failure happened above, the mirror link becomes the only URL.
            if (string.IsNullOrEmpty(url)) return new DownloadPlan { FileName = fileName, Url = mirror };
            return new DownloadPlan { FileName = fileName, Url = url, FallbackUrl = mirror };
        }
    }

    /// <summary>PaperMC 系列（Paper / Folia / Velocity / Waterfall）的版本列表。</summary>
    public static class PaperResolver
    {
        /// <summary>"versions" 为 版本族 → 版本列表，按接口给出的顺序展开（新版本在前）。</summary>
        public static async Task<List<VersionEntry>> VersionsAsync(string project)
        {
            // The project name, such as paper or velocity, is put straight into the request path.
            var json = await Web.GetJsonAsync("https://fill.papermc.io/v3/projects/" + project).ConfigureAwait(false);
            var result = new List<VersionEntry>();
            var families = Json.Get(json, "versions") as IDictionary<string, object>;
            if (families == null) return result;
            foreach (var family in families)
            {
                var list = family.Value as IList;
                if (list == null) continue;
                foreach (var v in list)
                {
                    string id = Convert.ToString(v);
                    // Ids that contain a hyphen are marked snapshot and all others release. Family
                    // values that are not lists are skipped.
                    if (!string.IsNullOrEmpty(id)) result.Add(new VersionEntry(id, id.Contains("-") ? "snapshot" : "release"));
                }
            }
            return result;
        }
    }

    /// <summary>Purpur 支持的游戏版本（接口按从旧到新给出，这里倒序为新版本在前）。</summary>
    public static class PurpurResolver
    {
        public static async Task<List<VersionEntry>> VersionsAsync()
        {
            var json = await Web.GetJsonAsync("https://api.purpurmc.org/v2/purpur").ConfigureAwait(false);
            var result = new List<VersionEntry>();
            var list = Json.Get(json, "versions") as IList;
            // A missing versions array gives an empty list rather than an error.
            if (list == null) return result;
            for (int i = list.Count - 1; i >= 0; i--) result.Add(new VersionEntry(Convert.ToString(list[i]), "release"));
            return result;
        }
    }

    /// <summary>Spigot：官方只提供 BuildTools，这里用 getbukkit 公共镜像上的成品 jar，版本取原版正式版。</summary>
    public static class SpigotResolver
    {
        public static async Task<List<VersionEntry>> VersionsAsync()
        {
            // Uses the Mojang manifest through VanillaResolver's cache and keeps only release
            // entries.
            var all = await VanillaResolver.VersionsAsync().ConfigureAwait(false);
            return all.Where(v => v.IsRelease).ToList();
        }

        public static Task<DownloadPlan> PlanAsync(VersionEntry ver, IProgress<string> log)
        {
            if (log != null) log.Report("Spigot " + ver.Id + "（getbukkit 公共镜像）");
            // The file name is also the path on the mirror, for example spigot-1.20.1.jar.
            string name = "spigot-" + ver.Id + ".jar";
            return Task.FromResult(new DownloadPlan { FileName = name, Url = "https://cdn.getbukkit.org/spigot/" + name });
        }
    }

    /// <summary>Fabric 元数据：支持的游戏版本与最新的 installer 版本。</summary>
    public static class FabricResolver
    {
        const string Meta = "https://meta.fabricmc.net/v2/versions/";

        public static async Task<List<VersionEntry>> VersionsAsync()
        {
            // The game list from Fabric meta; a response that is not an array gives an empty list.
            var list = await Web.GetJsonAsync(Meta + "game").ConfigureAwait(false) as IList;
            var result = new List<VersionEntry>();
            if (list == null) return result;
            foreach (var g in list)
            {
                string id = Json.Str(g, "version");
                if (string.IsNullOrEmpty(id)) continue;
                // stable is compared as text, case-insensitively, with "true". Anything else,
                // including a missing field, marks the version as a snapshot.
                bool stable = string.Equals(Json.Str(g, "stable"), "true", StringComparison.OrdinalIgnoreCase);
                result.Add(new VersionEntry(id, stable ? "release" : "snapshot"));
            }
            return result;
        }

        /// <summary>第一个稳定版 installer；没有稳定版时取第一个。</summary>
        public static async Task<string> LatestInstallerAsync()
        {
            var list = await Web.GetJsonAsync(Meta + "installer").ConfigureAwait(false) as IList;
            if (list == null || list.Count == 0) throw new InvalidOperationException("无法获取 Fabric installer 版本。");
            foreach (var i in list)
                if (string.Equals(Json.Str(i, "stable"), "true", StringComparison.OrdinalIgnoreCase)) return Json.Str(i, "version");
            // Reached only when no installer in the list is marked stable.
            return Json.Str(list[0], "version");
        }
    }

    /// <summary>Leaves 的版本与构建（api.leavesmc.org v2）。</summary>
    public static class LeavesResolver
    {
        const string Api = "https://api.leavesmc.org/v2/projects/leaves";

        public static async Task<List<VersionEntry>> VersionsAsync()
        {
            var json = await Web.GetJsonAsync(Api).ConfigureAwait(false);
            var result = new List<VersionEntry>();
            var list = Json.Get(json, "versions") as IList;
            if (list == null) return result;
            // Reads the versions array back to front; a missing array gives an empty list.
            for (int i = list.Count - 1; i >= 0; i--) result.Add(new VersionEntry(Convert.ToString(list[i]), "release"));
            return result;
        }

        /// <summary>构建列表，每项含 build、time、channel 与 downloads.application.name。</summary>
        public static async Task<IList> GetBuildsAsync(string mc)
        {
            // Returns null when the response has no builds array.
            var json = await Web.GetJsonAsync(Api + "/versions/" + mc + "/builds").ConfigureAwait(false);
            return Json.Get(json, "builds") as IList;
        }

        public static async Task<DownloadPlan> PlanAsync(VersionEntry ver, string buildId, IProgress<string> log)
        {
            var builds = await GetBuildsAsync(ver.Id).ConfigureAwait(false);
            if (builds != null)
                foreach (var b in builds)
                {
                    // Build ids are compared as strings. A matching build without an application
                    // file name ends the search and leads to the exception below.
                    if (Json.Str(b, "build") != buildId) continue;
                    string name = Json.Str(Json.Get(Json.Get(b, "downloads"), "application"), "name");
                    if (string.IsNullOrEmpty(name)) break;
                    if (log != null) log.Report("Leaves " + ver.Id + " build " + buildId);
                    // The download URL repeats the version, the build and the file name, for
                    // example .../versions/1.21/builds/42/downloads/leaves-1.21.jar.
                    return new DownloadPlan { FileName = name, Url = Api + "/versions/" + ver.Id + "/builds/" + buildId + "/downloads/" + name };
                }
            throw new InvalidOperationException("Leaves 构建 " + buildId + " 没有下载地址。");
        }
    }
}
