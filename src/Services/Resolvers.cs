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
    /// Lists game versions that have Forge or NeoForge builds and builds the installer download
    /// plan for one.
    /// </summary>
    public static class ForgeResolver
    {
        const string ForgeMeta = "https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml";
        const string NeoMeta = "https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml";
        const string NeoMetaMirror = "https://bmclapi2.bangbang93.com/maven/net/neoforged/neoforge/maven-metadata.xml";

        /// <summary>
        /// The mirror is tried first. Any failure falls back to the official repository, and a
        /// failure there propagates.
        /// </summary>
        public static async Task<string> GetNeoMetadataAsync()
        {
            try { return await Web.GetStringAsync(NeoMetaMirror).ConfigureAwait(false); }
            catch { return await Web.GetStringAsync(NeoMeta).ConfigureAwait(false); }
        }

        public static async Task<List<VersionEntry>> VersionsAsync(string kind)
        {
            bool neo = kind.Equals("neoforge", StringComparison.OrdinalIgnoreCase);
            string xml = neo ? await GetNeoMetadataAsync().ConfigureAwait(false)
                             : await Web.GetStringAsync(ForgeMeta).ConfigureAwait(false);
            var doc = XDocument.Parse(xml);
            // Takes every version element in the document, trimmed, skipping empty ones.
            var versions = doc.Descendants("version").Select(e => e.Value.Trim()).Where(s => s.Length > 0).ToList();

            var result = new List<VersionEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Walking from the end keeps, for each game version, the entry nearest the end of the
            // metadata. The result runs in reverse document order.
            for (int i = versions.Count - 1; i >= 0; i--)
            {
                string raw = versions[i];
                if (!TrySplit(raw, neo, out string mc, out string loader)) continue;
                if (!seen.Add(mc)) continue;
                // The "forge " or "neoforge " prefix added here is stripped again by PlanAsync.
                result.Add(new VersionEntry(mc, "release") { Loader = (neo ? "neoforge " : "forge ") + loader });
            }
            return result;
        }

        /// <summary>
        /// Splits a version string into game and loader versions: "1.20.1-47.2.0" gives "1.20.1"
        /// and "47.2.0". The part before the first dash must start with a digit.
        /// </summary>
        static bool TrySplit(string raw, bool neo, out string mc, out string loader)
        {
            mc = null; loader = null;
            if (string.IsNullOrEmpty(raw)) return false;
            int dash = raw.IndexOf('-');
            if (dash > 0)
            {
                mc = raw.Substring(0, dash);
                loader = raw.Substring(dash + 1);
                return mc.Length > 0 && loader.Length > 0 && char.IsDigit(mc[0]);
            }
            // Dashless strings count only for NeoForge, whose loader version carries the game
            // version.
            if (!neo) return false;
            string[] p = raw.Split('.');
            if (p.Length >= 2 && int.TryParse(p[0], out int head) && int.TryParse(p[1], out int sub))
            {
                // Below 26 the first two numbers map onto a "1." version, dropping a zero minor:
                // "21.1.77" gives "1.21.1" and "21.0.5" gives "1.21". From 26 up they stand alone,
                // so "26.1.0" gives "26.1". The full string stays the loader version.
                mc = head < 26 ? (sub == 0 ? "1." + head : "1." + head + "." + sub) : head + "." + sub;
                loader = raw;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds URLs only, with no network call. NeoForge uses the mirror first and the official
        /// repository as fallback, and Forge the other way round.
        /// </summary>
        public static Task<DownloadPlan> PlanAsync(string kind, VersionEntry v, IProgress<string> log)
        {
            bool neo = kind.Equals("neoforge", StringComparison.OrdinalIgnoreCase);
            // Throws when Loader is missing or holds nothing but the prefix.
            string ld = v.Loader == null ? null : v.Loader.Replace(neo ? "neoforge " : "forge ", "");
            if (string.IsNullOrEmpty(ld)) throw new InvalidOperationException("缺少加载器版本号。");

            string primary, fileName, fallback;
            if (neo)
            {
                primary = "https://bmclapi2.bangbang93.com/maven/net/neoforged/neoforge/" + ld + "/neoforge-" + ld + "-installer.jar";
                fileName = "neoforge-" + ld + "-installer.jar";
                fallback = "https://maven.neoforged.net/releases/net/neoforged/neoforge/" + ld + "/neoforge-" + ld + "-installer.jar";
            }
            else
            {
                // Forge paths need game and loader versions joined by a dash. NeoForge paths use
                // the loader version alone.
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
    /// Lists Arclight releases from the GitHub API and picks a server jar for one.
    /// </summary>
    public static class ArclightResolver
    {
        /// <summary>
        /// Listing and planning both see only the 40 releases on the first page.
        /// </summary>
        const string Api = "https://api.github.com/repos/IzzelAliz/Arclight/releases?per_page=40";

        public static async Task<List<VersionEntry>> VersionsAsync()
        {
            var list = await Web.GetJsonAsync(Api).ConfigureAwait(false) as IList;
            var result = new List<VersionEntry>();
            if (list == null) return result;
            var seen = new HashSet<string>();
            foreach (var rel in list)
            {
                string tag = Json.Str(rel, "tag_name");
                if (string.IsNullOrEmpty(tag)) continue;
                string mc = ExtractMc(tag);
                // One entry per game version. The first release in API order wins, and its tag is
                // kept as Loader.
                if (mc == null || !seen.Add(mc)) continue;
                result.Add(new VersionEntry(mc, "release") { Loader = tag });
            }
            return result;
        }

        /// <summary>
        /// Returns the first dash- or slash-separated part starting with "1.", such as "1.20.1"
        /// from "x/1.20.1-y". Tags without one are dropped.
        /// </summary>
        static string ExtractMc(string tag)
        {
            var parts = tag.Split(new[] { '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
                if (p.StartsWith("1.") && p.Count(c => c == '.') >= 1) return p;
            return null;
        }

        /// <summary>
        /// Fetches the release list again and matches the tag exactly against Loader.
        /// </summary>
        public static async Task<DownloadPlan> PlanAsync(VersionEntry v, IProgress<string> log)
        {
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
                    // Takes the first .jar asset whose name does not contain "sources", compared
                    // case-sensitively.
                    if (name != null && name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                        && !name.Contains("sources"))
                    {
                        if (log != null) log.Report("Arclight " + tag);
                        return new DownloadPlan { FileName = name, Url = url };
                    }
                }
            }
            // Also thrown when the tag is missing from the fetched page or has no matching asset.
            throw new InvalidOperationException("未找到 Arclight " + v.Id + " 的可下载文件。");
        }
    }
}
