/*
 * Lists the selectable builds of each server software for a game version, then turns one chosen
 * build into a DownloadPlan. ListAsync dispatches on the software id to a per-source lister, and
 * each lister returns options ordered with the recommended one normally first. PlanAsync
 * dispatches on the same id and reads build.Id (and, for the fabric case, build.Extra) in the form
 * that lister wrote. For the paper-family projects the builds are shared through RawBuilds: the
 * lister fills it and PaperPlanAsync reads it, so the plan can reuse the fetched data when the
 * list was loaded first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>各内核的"可选构建"。</summary>
    public static class BuildCatalog
    {
        /// <summary>
        /// Finished option lists keyed "swId|mcVersion", case-insensitively. The stored list
        /// instance itself is handed to every caller, so changes a caller makes to it show up in
        /// later results.
        /// </summary>
        static readonly Dictionary<string, List<BuildOption>> Cache =
            new Dictionary<string, List<BuildOption>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Values are stored as object and cast back to IList when read.
        /// </summary>
        static readonly Dictionary<string, object> RawBuilds =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Drops every cached list for one software across all game versions. The "|" in the prefix
        /// keeps Invalidate("paper") from touching keys such as "paperx|1.20", while "paper|1.20.4"
        /// and "PAPER|1.21" are both removed.
        /// </summary>
        public static void Invalidate(string swId)
        {
            // Keys are copied first because removing from a Dictionary while enumerating its Keys
            // throws. The same lock as ListAsync guards both steps.
            lock (Cache)
            {
                var keys = new List<string>(Cache.Keys);
                foreach (var k in keys) if (k.StartsWith(swId + "|", StringComparison.OrdinalIgnoreCase)) Cache.Remove(k);
            }
        }

        /// <summary>
        /// C# does not allow await inside a lock body, so the lock is taken only for the lookup and
        /// the store, and the fetch runs between them. Concurrent callers for the same key can each
        /// fetch; the last store wins. Empty lists are cached like any other result, and an
        /// exception from the fetch propagates with nothing stored.
        /// </summary>
        public static async Task<List<BuildOption>> ListAsync(ServerSoftware sw, string mcVersion, IProgress<string> log)
        {
            string key = sw.Id + "|" + mcVersion;
            List<BuildOption> cached;
            lock (Cache) { if (Cache.TryGetValue(key, out cached)) return cached; }
            var list = await ListCoreAsync(sw, mcVersion, log).ConfigureAwait(false);
            lock (Cache) { Cache[key] = list; }
            return list;
        }

        static async Task<List<BuildOption>> ListCoreAsync(ServerSoftware sw, string mc, IProgress<string> log)
        {
            if (log != null) log.Report("正在获取 " + sw.Name + " " + mc + " 的构建列表 ...");
            // A null id becomes "", which falls to the default branch, so unknown software gets
            // the single "official" option.
            switch ((sw.Id ?? "").ToLowerInvariant())
            {
                case "paper": return await PaperBuildsAsync("paper", mc).ConfigureAwait(false);
                case "folia": return await PaperBuildsAsync("folia", mc).ConfigureAwait(false);
                case "velocity": return await PaperBuildsAsync("velocity", mc).ConfigureAwait(false);
                case "waterfall": return await PaperBuildsAsync("waterfall", mc).ConfigureAwait(false);
                case "leaves": return await LeavesBuildsAsync(mc).ConfigureAwait(false);
                case "purpur": return await PurpurBuildsAsync(mc).ConfigureAwait(false);
                case "fabric": return await FabricBuildsAsync(mc).ConfigureAwait(false);
                case "forge": return await ForgeBuildsAsync(mc, false).ConfigureAwait(false);
                case "neoforge": return await ForgeBuildsAsync(mc, true).ConfigureAwait(false);
                case "arclight": return await ArclightBuildsAsync(mc).ConfigureAwait(false);
                // This case has no remote list and offers one fixed option with Id "cdn";
                // PlanAsync ignores build.Id for it.
                case "spigot": return new List<BuildOption> { new BuildOption { Id = "cdn", Label = "CDN 成品 jar", Note = "getbukkit 公共镜像", Recommended = true } };
                default: return new List<BuildOption> { new BuildOption { Id = "official", Label = "官方服务端", Note = "Mojang 发布", Recommended = true } };
            }
        }

        static async Task<List<BuildOption>> PaperBuildsAsync(string project, string mc)
        {
            // The same endpoint is requested again by PaperPlanAsync when RawBuilds has no entry
            // for the key.
            var json = await Web.GetJsonAsync("https://fill.papermc.io/v3/projects/" + project + "/versions/" + mc + "/builds").ConfigureAwait(false);
            var arr = json as IList;
            var result = new List<BuildOption>();
            // Returning here leaves RawBuilds untouched and yields an empty list, which ListAsync
            // still caches.
            if (arr == null) return result;
            // Cached raw Paper build array under "project|mc", so PaperPlanAsync can find a
            // build's download entry without fetching the list again. It has its own lock;
            // Invalidate does not clear it, since the refetch that follows replaces it here.
            lock (RawBuilds) { RawBuilds[project + "|" + mc] = arr; }
            var items = new List<KeyValuePair<double, BuildOption>>();
            foreach (var b in arr)
            {
                // When the id fails to parse, TryParse leaves num at 0, so such builds sort after
                // every positive numeric id.
                string idText = Json.Str(b, "id") ?? "0"; double num; double.TryParse(idText, NumberStyles.Float, CultureInfo.InvariantCulture, out num);
                string channel = (Json.Str(b, "channel") ?? "any").ToLowerInvariant();
                string time = Json.Str(b, "time") ?? "";
                // A time of at least 16 characters in the "yyyy-MM-ddTHH:mm…" layout becomes
                // "yyyy-MM-dd HH:mm" by taking characters 0–9 and 11–15; shorter values are shown
                // whole.
                items.Add(new KeyValuePair<double, BuildOption>(num, new BuildOption { Id = idText, Label = "Build " + idText, Channel = channel, Note = (time.Length >= 16 ? time.Substring(0, 10) + " " + time.Substring(11, 5) : time) + "  ·  " + channel }));
            }
            // Sorting on the numeric key puts ids "99", "105", "12" in the order 105, 99, 12, not
            // string order. List.Sort is unstable, so entries with equal keys can come out in any
            // order.
            items.Sort((a, b) => b.Key.CompareTo(a.Key));
            foreach (var kv in items) result.Add(kv.Value);
            // After the descending sort the highest build number is the recommended one.
            if (result.Count > 0) result[0].Recommended = true;
            return result;
        }

        static async Task<List<BuildOption>> LeavesBuildsAsync(string mc)
        {
            // The builds come from LeavesResolver, and PlanAsync passes build.Id straight back to
            // that resolver.
            var builds = await LeavesResolver.GetBuildsAsync(mc).ConfigureAwait(false);
            var result = new List<BuildOption>();
            if (builds == null) return result;
            var items = new List<KeyValuePair<double, BuildOption>>();
            foreach (var b in builds)
            {
                string idText = Json.Str(b, "build") ?? "0"; double num; double.TryParse(idText, out num);
                string channel = (Json.Str(b, "channel") ?? "any").ToLowerInvariant();
                string time = Json.Str(b, "time") ?? "";
                // Only the first 10 characters of the time are kept, with no clock part.
                items.Add(new KeyValuePair<double, BuildOption>(num, new BuildOption { Id = idText, Label = "Build " + idText, Channel = channel, Note = (time.Length >= 10 ? time.Substring(0, 10) : time) + "  ·  " + channel }));
            }
            items.Sort((a, b) => b.Key.CompareTo(a.Key));
            foreach (var kv in items) result.Add(kv.Value);
            if (result.Count > 0) result[0].Recommended = true;
            return result;
        }

        static async Task<List<BuildOption>> PurpurBuildsAsync(string mc)
        {
            var json = await Web.GetJsonAsync("https://api.purpurmc.org/v2/purpur/" + mc).ConfigureAwait(false);
            var builds = Json.Get(json, "builds");
            var all = Json.Get(builds, "all") as IList;
            string latest = Json.Str(builds, "latest") ?? "";
            var result = new List<BuildOption>();
            if (all == null) return result;
            // The loop runs backwards, so the last entry of "all" is listed first.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                string id = Convert.ToString(all[i]);
                // Recommended marks only the id equal to "latest". If none matches, nothing is
                // recommended; if one matches, it sits wherever it falls in the reversed order.
                result.Add(new BuildOption { Id = id, Label = "Build " + id, Channel = "stable", Note = string.Equals(id, latest) ? "最新构建" : "历史构建", Recommended = string.Equals(id, latest) });
            }
            // The placeholder appears only when "all" exists but is empty; a missing "all" has
            // already returned an empty list.
            if (result.Count == 0) result.Add(new BuildOption { Id = "latest", Label = "Latest", Note = "最新构建", Recommended = true });
            return result;
        }

        static async Task<List<BuildOption>> FabricBuildsAsync(string mc)
        {
            // The loader list is not filtered by mc, so every game version is offered the same
            // loaders.
            var json = await Web.GetJsonAsync("https://meta.fabricmc.net/v2/versions/loader").ConfigureAwait(false);
            var arr = json as IList;
            var result = new List<BuildOption>();
            // The installer version is fetched before the null check, so it is requested even when
            // the loader list is unusable.
            string installer = await FabricResolver.LatestInstallerAsync().ConfigureAwait(false);
            if (arr == null) return result;
            int count = 0;
            foreach (var o in arr)
            {
                string ver = Json.Str(o, "version");
                if (string.IsNullOrEmpty(ver)) continue;
                // The stable flag is compared in its string form to "true", case-insensitively;
                // any other value counts as beta.
                bool stable = string.Equals(Json.Str(o, "stable"), "true", StringComparison.OrdinalIgnoreCase);
                // Extra carries the installer version into PlanAsync, which puts it in the
                // download path. The first kept entry is recommended whether or not it is stable.
                result.Add(new BuildOption { Id = ver, Label = "Loader " + ver, Channel = stable ? "stable" : "beta", Note = stable ? "稳定版  ·  installer " + installer : "开发版", Extra = installer, Recommended = result.Count == 0 });
                // Count rises only for entries that have a version, so at most 40 options are
                // returned.
                if (++count >= 40) break;
            }
            return result;
        }

        static async Task<List<BuildOption>> ForgeBuildsAsync(string mc, bool neo)
        {
            string url = neo
                ? "https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml"
                : "https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml";
            string xml = neo ? await ForgeResolver.GetNeoMetadataAsync().ConfigureAwait(false)
                             : await Web.GetStringAsync(url).ConfigureAwait(false);
            // Descendants collects every <version> element at any depth in the metadata, in
            // document order.
            var doc = XDocument.Parse(xml);
            var all = new List<string>();
            foreach (var e in doc.Descendants("version"))
            {
                string v = (e.Value ?? "").Trim();
                if (v.Length > 0) all.Add(v);
            }
            var result = new List<BuildOption>();
            if (neo)
            {
                string prefix = NeoPrefix(mc) + ".";
                // Reading from the end lists the last version in the metadata first, and that
                // first match becomes the recommended build.
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    string v = all[i];
                    if (!v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // The full version string is the Id, and PlanAsync uses it unchanged in both
                    // installer URLs.
                    result.Add(new BuildOption { Id = v, Label = "NeoForge " + v, Channel = v.Contains("-beta") ? "beta" : "stable", Note = "installer 自动安装", Recommended = result.Count == 0 });
                }
            }
            else
            {
                // The trailing "-" keeps mc "1.20" from matching "1.20.1-…" entries.
                string prefix = mc + "-";
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    string v = all[i];
                    if (!v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the loader part is kept as the Id. For example, "1.20.1-47.2.0" with mc
                    // "1.20.1" gives Id "47.2.0", and PlanAsync rebuilds "1.20.1-47.2.0" from mc
                    // and the Id.
                    string loader = v.Substring(prefix.Length);
                    result.Add(new BuildOption { Id = loader, Label = "Forge " + loader, Channel = "stable", Note = mc + "  ·  installer 自动安装", Recommended = result.Count == 0 });
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a game version to the first two numbers of the matching version line. "1.20.4" →
        /// rest "20.4" → "20.4"; "1.21" → rest "21" → one part → "21.0"; "1.21.1" → "21.1"; null or
        /// empty → "21.0". A version without a "1." start is split as it stands.
        /// </summary>
        static string NeoPrefix(string mc)
        {
            if (string.IsNullOrEmpty(mc)) return "21.0";
            string rest = mc.StartsWith("1.") ? mc.Substring(2) : mc;
            var parts = rest.Split('.');
            if (parts.Length >= 2) return parts[0] + "." + parts[1];
            return rest + ".0";
        }

        static async Task<List<BuildOption>> ArclightBuildsAsync(string mc)
        {
            var json = await Web.GetJsonAsync("https://api.github.com/repos/IzzelAliz/Arclight/releases?per_page=50").ConfigureAwait(false);
            var arr = json as IList;
            var result = new List<BuildOption>();
            if (arr == null) return result;
            foreach (var rel in arr)
            {
                string tag = Json.Str(rel, "tag_name");
                if (string.IsNullOrEmpty(tag)) continue;
                // The tag's game version must equal mc, so "1.20" does not match tags for
                // "1.20.1". Only the first 50 releases returned are searched.
                if (ArclightResolver.ExtractMc(tag) != mc) continue;
                // A release without published_at gets a note with no date part.
                string date = Json.Str(rel, "published_at") ?? "";
                // A tag containing "neoforge" is labelled NeoForge; any other tag is labelled
                // Forge.
                result.Add(new BuildOption { Id = tag, Label = tag, Channel = "stable", Note = (date.Length >= 10 ? date.Substring(0, 10) + "  ·  " : "") + (tag.IndexOf("neoforge", StringComparison.OrdinalIgnoreCase) >= 0 ? "NeoForge 内核" : "Forge 内核"), Recommended = result.Count == 0 });
            }
            return result;
        }

        /// <summary>
        /// Dispatches on the same lower-cased id as ListCoreAsync, so build must come from the list
        /// made for this software. The spigot and default cases ignore build entirely.
        /// </summary>
        public static async Task<DownloadPlan> PlanAsync(ServerSoftware sw, VersionEntry ver, BuildOption build, IProgress<string> log)
        {
            string mc = ver.Id;
            switch ((sw.Id ?? "").ToLowerInvariant())
            {
                case "paper":
                    return await PaperPlanAsync("paper", mc, build, log).ConfigureAwait(false);
                case "folia":
                    return await PaperPlanAsync("folia", mc, build, log).ConfigureAwait(false);
                case "velocity":
                    return await PaperPlanAsync("velocity", mc, build, log).ConfigureAwait(false);
                case "waterfall":
                    return await PaperPlanAsync("waterfall", mc, build, log).ConfigureAwait(false);
                case "leaves":
                    return await LeavesResolver.PlanAsync(ver, build.Id, log).ConfigureAwait(false);
                case "purpur":
                    if (log != null) log.Report("Purpur " + mc + " build " + build.Id);
                    // The URL is built straight from mc and build.Id with no network request, so a
                    // build id that does not exist is only noticed when the download runs.
                    return new DownloadPlan { FileName = "purpur-" + mc + "-" + build.Id + ".jar", Url = "https://api.purpurmc.org/v2/purpur/" + mc + "/" + build.Id + "/download" };
                case "fabric":
                    {
                        string installer = build.Extra;
                        // Options without Extra, such as ones built elsewhere, fall back to a
                        // fresh lookup of the latest installer.
                        if (string.IsNullOrEmpty(installer)) installer = await FabricResolver.LatestInstallerAsync().ConfigureAwait(false);
                        if (log != null) log.Report("Fabric " + mc + " loader " + build.Id);
                        return new DownloadPlan { FileName = "fabric-server-" + mc + "-" + build.Id + ".jar", Url = "https://meta.fabricmc.net/v2/versions/loader/" + mc + "/" + build.Id + "/" + installer + "/server/jar" };
                    }
                case "forge":
                    {
                        if (log != null) log.Report("Forge " + mc + "-" + build.Id);
                        string id = mc + "-" + build.Id;
                        // The main repository is tried first here and the mirror is the fallback.
                        // The NeoForge case uses the reverse order.
                        return new DownloadPlan { FileName = "forge-" + id + "-installer.jar", Url = "https://maven.minecraftforge.net/net/minecraftforge/forge/" + id + "/forge-" + id + "-installer.jar", FallbackUrl = "https://bmclapi2.bangbang93.com/maven/net/minecraftforge/forge/" + id + "/forge-" + id + "-installer.jar", IsInstaller = true, PostNote = "server" };
                    }
                case "neoforge":
                    {
                        if (log != null) log.Report("NeoForge " + build.Id);
                        return new DownloadPlan { FileName = "neoforge-" + build.Id + "-installer.jar", Url = "https://bmclapi2.bangbang93.com/maven/net/neoforged/neoforge/" + build.Id + "/neoforge-" + build.Id + "-installer.jar", FallbackUrl = "https://maven.neoforged.net/releases/net/neoforged/neoforge/" + build.Id + "/neoforge-" + build.Id + "-installer.jar", IsInstaller = true, PostNote = "server" };
                    }
                case "arclight":
                    // The tag chosen in the list is passed as the Loader of a new "release" entry
                    // built from mc. Other fields of ver are not carried over.
                    return await ArclightResolver.PlanAsync(new VersionEntry(mc, "release") { Loader = build.Id }, log).ConfigureAwait(false);
                case "spigot":
                    return await SpigotResolver.PlanAsync(ver, log).ConfigureAwait(false);
                default:
                    return await VanillaResolver.PlanAsync(ver, log).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Prefers the build array cached by PaperBuildsAsync. A freshly fetched array is used once
        /// and not stored.
        /// </summary>
        static async Task<DownloadPlan> PaperPlanAsync(string project, string mc, BuildOption build, IProgress<string> log)
        {
            IList arr = null;
            string cacheKey = project + "|" + mc;
            object raw;
            lock (RawBuilds) { if (RawBuilds.TryGetValue(cacheKey, out raw)) arr = raw as IList; }
            if (arr == null)
            {
                var json = await Web.GetJsonAsync("https://fill.papermc.io/v3/projects/" + project + "/versions/" + mc + "/builds").ConfigureAwait(false);
                arr = json as IList;
            }
            // This message covers a failed or non-list response; an unknown build id or a build
            // without a URL reaches the throw at the end instead.
            if (arr == null) throw new InvalidOperationException("无法获取 " + project + " 构建列表。");
            foreach (var b in arr)
            {
                // Ids are compared as strings, case-insensitively, against the Id that
                // PaperBuildsAsync copied from the same field.
                if (!string.Equals(Json.Str(b, "id"), build.Id, StringComparison.OrdinalIgnoreCase)) continue;
                var dl = Json.Get(b, "downloads");
                // The "server:default" entry wins, and "server" is used only when it gives null.
                var server = Json.Get(dl, "server:default") ?? Json.Get(dl, "server");
                string url = Json.Str(server, "url");
                string name = Json.Str(server, "name") ?? (project + "-" + mc + "-" + build.Id + ".jar");
                // A matching build with no URL stops the search and falls through to the "no
                // download address" exception below.
                if (string.IsNullOrEmpty(url)) break;
                if (log != null) log.Report(project + " " + mc + " build " + build.Id);
                return new DownloadPlan { FileName = name, Url = url };
            }
            throw new InvalidOperationException(project + " 构建 " + build.Id + " 没有下载地址。");
        }
    }
}
