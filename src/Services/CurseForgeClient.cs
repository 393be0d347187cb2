using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>
    /// CurseForge 搜索与安装。官方 API 需要密钥，这里走无需密钥的公共镜像（与官方接口格式相同），
    /// 结果填入与 Modrinth 相同的 ModEntry / ModProject / ModVersion，安装交给 ModrinthClient.InstallFileAsync。
    /// </summary>
    public static class CurseForgeClient
    {
        private const string Api = "https://mod.mcimirror.top/curseforge/v1";
        private const int MinecraftGameId = 432;
        private const int ClassMods = 6;
        private const int ClassPlugins = 5;

        /// <summary>加载器名称 → CurseForge 的 modLoaderType；不在表中的（如插件体系）不参与筛选。</summary>
        private static readonly Dictionary<string, int> LoaderTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "forge", 1 }, { "fabric", 4 }, { "quilt", 5 }, { "neoforge", 6 }
        };

        public static async Task<List<ModEntry>> SearchAsync(string query, bool plugin, string mcVersion, string loader, CancellationToken ct)
        {
            string url = Api + "/mods/search?gameId=" + MinecraftGameId + "&classId=" + (plugin ? ClassPlugins : ClassMods)
                + "&searchFilter=" + Uri.EscapeDataString(query ?? "")
                + (string.IsNullOrEmpty(mcVersion) ? "" : "&gameVersion=" + Uri.EscapeDataString(mcVersion))
                + LoaderParam(loader)
                + "&sortField=" + (string.IsNullOrWhiteSpace(query) ? 6 : 2) + "&sortOrder=desc&pageSize=24";
            var data = Json.Get(Json.Parse(await FastDownload.GetStringAsync(url, ct).ConfigureAwait(false)), "data") as IList;
            var result = new List<ModEntry>();
            if (data == null) return result;
            foreach (object m in data)
            {
                var loaders = new List<string>();
                var indexes = Json.Get(m, "latestFilesIndexes") as IList;
                if (indexes != null)
                    foreach (object i in indexes)
                    {
                        string name = LoaderName(Json.Str(i, "modLoader"));
                        if (name != null && !loaders.Contains(name)) loaders.Add(name);
                    }
                result.Add(new ModEntry
                {
                    Id = Json.Str(m, "id"),
                    Slug = Json.Str(m, "slug"),
                    Title = Json.Str(m, "name") ?? "未命名",
                    Description = Json.Str(m, "summary") ?? "",
                    IconUrl = Json.Str(Json.Get(m, "logo"), "url"),
                    CategoriesText = CategoryNames(Json.Get(m, "categories"), 3),
                    LoadersText = ModrinthClient.CompatibleLoadersText(loaders, loader),
                    Downloads = (long)Num(Json.Get(m, "downloadCount")),
                    IsPlugin = plugin,
                    Source = ModrinthClient.SourceCurseForge
                });
            }
            return result;
        }

        public static async Task<ModProject> GetProjectAsync(ModEntry entry, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(entry.Id)) throw new InvalidOperationException("缺少项目 ID。");
            var mod = Json.Get(Json.Parse(await FastDownload.GetStringAsync(Api + "/mods/" + entry.Id, ct).ConfigureAwait(false)), "data");
            string body = Json.Str(Json.Parse(await FastDownload.GetStringAsync(Api + "/mods/" + entry.Id + "/description", ct).ConfigureAwait(false)), "data");
            return new ModProject
            {
                Id = Json.Str(mod, "id") ?? entry.Id,
                Slug = Json.Str(mod, "slug") ?? entry.Slug,
                Title = Json.Str(mod, "name") ?? entry.Title,
                Description = Json.Str(mod, "summary") ?? entry.Description,
                // 介绍是 HTML，转成纯文本后直接显示
                Body = ModrinthClient.PlainText(body),
                IconUrl = Json.Str(Json.Get(mod, "logo"), "url") ?? entry.IconUrl,
                CategoriesText = CategoryNames(Json.Get(mod, "categories"), 5),
                Downloads = (long)Num(Json.Get(mod, "downloadCount")),
                IsPlugin = entry.IsPlugin,
                Source = ModrinthClient.SourceCurseForge
            };
        }

        public static async Task<List<ModVersion>> GetVersionsAsync(ModProject project, string mcVersion, string loader, CancellationToken ct)
        {
            string url = Api + "/mods/" + project.Id + "/files?pageSize=50"
                + (string.IsNullOrEmpty(mcVersion) ? "" : "&gameVersion=" + Uri.EscapeDataString(mcVersion))
                + LoaderParam(loader);
            var data = Json.Get(Json.Parse(await FastDownload.GetStringAsync(url, ct).ConfigureAwait(false)), "data") as IList;
            var result = new List<ModVersion>();
            if (data == null) return result;
            foreach (object f in data)
            {
                string fileName = Json.Str(f, "fileName");
                string id = Json.Str(f, "id");
                if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(id)) continue;
                // gameVersions 里混有加载器名（如 "Forge"），分开显示
                var games = new List<string>();
                var loaders = new List<string>();
                var gv = Json.Get(f, "gameVersions") as IList;
                if (gv != null)
                    foreach (object g in gv)
                    {
                        string s = Convert.ToString(g, CultureInfo.InvariantCulture);
                        if (string.IsNullOrEmpty(s)) continue;
                        if (LoaderTypes.ContainsKey(s) || s.Equals("Bukkit", StringComparison.OrdinalIgnoreCase)) loaders.Add(s); else games.Add(s);
                    }
                DateTime published;
                if (!DateTime.TryParse(Json.Str(f, "fileDate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out published)) published = DateTime.MinValue;
                else published = published.ToLocalTime();
                long size = (long)Num(Json.Get(f, "fileLength"));
                long downloads = (long)Num(Json.Get(f, "downloadCount"));
                var meta = new List<string>();
                if (published != DateTime.MinValue) meta.Add(published.ToString("yyyy-MM-dd"));
                if (downloads > 0) meta.Add(ModEntry.CountText(downloads) + " 次下载");
                if (size > 0) meta.Add(Web.Human(size));
                string releaseType = Json.Str(f, "releaseType");
                result.Add(new ModVersion
                {
                    Id = id,
                    VersionNumber = Json.Str(f, "displayName") ?? fileName,
                    VersionType = releaseType == "2" ? "beta" : releaseType == "3" ? "alpha" : "release",
                    GameVersionsText = string.Join(", ", games.ToArray()),
                    LoadersText = string.Join(", ", loaders.ToArray()),
                    MetaText = string.Join(" · ", meta.ToArray()),
                    Url = DownloadUrl(Json.Str(f, "downloadUrl"), id, fileName),
                    FileName = fileName,
                    Size = size,
                    Downloads = downloads,
                    Published = published
                });
            }
            return result;
        }

        public static Task<string> InstallVersionAsync(ModProject project, ModVersion version, ServerInstance inst, IProgress<DlProgress> progress, IProgress<string> log = null, CancellationToken ct = default(CancellationToken))
        {
            var file = new ModFile { Url = version.Url, FileName = version.FileName, Size = version.Size, VersionName = version.VersionNumber };
            return ModrinthClient.InstallFileAsync(project.Title, project.IsPlugin, file, inst, progress, log, ct);
        }

        /// <summary>按游戏版本与加载器取最新的文件并安装。</summary>
        public static async Task<string> InstallAsync(ModEntry entry, ServerInstance inst, string mcVersion, string loader, IProgress<DlProgress> progress, IProgress<string> log = null, CancellationToken ct = default(CancellationToken))
        {
            var project = new ModProject { Id = entry.Id, Slug = entry.Slug, Title = entry.Title, IsPlugin = entry.IsPlugin, Source = entry.Source };
            var versions = await GetVersionsAsync(project, mcVersion, loader, ct).ConfigureAwait(false);
            if (versions.Count == 0) throw new InvalidOperationException("该项目没有适配 " + mcVersion + " 的版本。");
            return await InstallVersionAsync(project, versions[0], inst, progress, log, ct).ConfigureAwait(false);
        }

        /// <summary>downloadUrl 为空（作者关闭了第三方下载）时，按文件 ID 拼出 CDN 地址。</summary>
        private static string DownloadUrl(string downloadUrl, string id, string fileName)
        {
            if (!string.IsNullOrEmpty(downloadUrl)) return downloadUrl;
            long n = long.Parse(id, CultureInfo.InvariantCulture);
            return "https://edge.forgecdn.net/files/" + (n / 1000) + "/" + (n % 1000) + "/" + Uri.EscapeDataString(fileName);
        }

        private static string LoaderParam(string loader)
        {
            int type;
            return loader != null && LoaderTypes.TryGetValue(loader, out type) ? "&modLoaderType=" + type : "";
        }

        private static string LoaderName(string type)
        {
            foreach (var kv in LoaderTypes) if (kv.Value.ToString(CultureInfo.InvariantCulture) == type) return kv.Key;
            return null;
        }

        private static string CategoryNames(object categories, int max)
        {
            var names = new List<string>();
            var list = categories as IList;
            if (list != null)
                foreach (object c in list)
                {
                    string n = Json.Str(c, "name");
                    if (!string.IsNullOrEmpty(n) && names.Count < max) names.Add(n);
                }
            return string.Join(" · ", names.ToArray());
        }

        private static double Num(object o)
        {
            double d;
            return o != null && double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
