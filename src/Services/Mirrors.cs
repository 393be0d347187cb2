/*
 * Rewrites a download or API address into a fixed, deduplicated list of mirror addresses, which
 * never includes the address itself. The host is matched in lower case, and the path and query are
 * carried over onto the mirror root. Callers add the original address themselves: before the
 * mirrors for API calls, or after them for file downloads. It also builds the two Java runtime
 * mirror addresses and a server jar address, and it checks whether an address already points at
 * one of the mirror hosts.
 */
using System;
using System.Collections.Generic;

namespace ELTARO.Services
{
    /// <summary>
    /// 国内镜像的 URL 改写。改写结果顺序固定（镜像均返回与原站一致的内容），
    /// 原始直连 URL 由调用方追加在候选列表末尾作为回退。
    /// </summary>
    public static class Mirrors
    {
        /// <summary>BMCLAPI（托管 launchermeta/Mojang 资源、Fabric/Forge/NeoForge 元数据与 Maven）。</summary>
        public const string BmclapiRoot = "https://bmclapi2.bangbang93.com";

        /// <summary>
        /// 把原始下载地址转换成国内镜像候选列表（不含原址本身）。BMCLAPI/mcim 均返回与原站一致的内容，
        /// 所有改写结果按固定顺序排列并去重。
        /// </summary>
        public static List<string> DomesticCandidates(string url)
        {
            var result = new List<string>();
            // Null, blank or relative input produces an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(url)) return result;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return result;

            // The host is lower-cased so that the switch below matches however the caller wrote
            // it. Any host not listed falls through with no rewrites, so the result is empty.
            string host = uri.Host.ToLowerInvariant();
            // PathAndQuery keeps the query string and the leading slash. The rewrites below simply
            // append it to a root that has no trailing slash.
            string path = uri.PathAndQuery;
            var rewrites = new List<string>();

            switch (host)
            {
                // Mojang：版本清单、客户端 jar、资源、依赖库 → BMCLAPI 镜像
                case "launchermeta.mojang.com":
                case "launcher.mojang.com":
                case "piston-meta.mojang.com":
                    rewrites.Add(BmclapiRoot + path);
                    break;
                case "piston-data.mojang.com":
                    rewrites.Add(BmclapiRoot + path);
                    break;

                // Fabric
                case "meta.fabricmc.net":
                    // Server jar requests under this host get no mirror, so for them the caller
                    // only has the original address.
                    if (path.IndexOf("/server/jar", StringComparison.OrdinalIgnoreCase) < 0)
                        rewrites.Add("https://bmclapi2.bangbang93.com/fabric-meta" + path);
                    break;
                case "maven.fabricmc.net":
                case "libraries.minecraft.net":
                    rewrites.Add("https://bmclapi2.bangbang93.com/maven" + path);
                    break;

                // Forge
                case "maven.minecraftforge.net":
                case "files.minecraftforge.net":
                    // Every "/maven" occurrence is removed before the "/maven" root is added back.
                    // For example, "/maven/net/minecraftforge/x.jar" maps to
                    // ".../maven/net/minecraftforge/x.jar", and files-host paths that lack
                    // "/maven" simply gain it.
                    rewrites.Add("https://bmclapi2.bangbang93.com/maven" + path.Replace("/maven", ""));
                    break;

                // NeoForge
                case "maven.neoforged.net":
                    string p = path;
                    // Everything up to and including the first "/releases" is dropped. For
                    // example, "/releases/net/neoforged/neoforge/a.jar" becomes
                    // ".../maven/net/neoforged/neoforge/a.jar". Without "/releases" the whole path
                    // is kept.
                    int idx = p.IndexOf("/releases", StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0) p = p.Substring(idx + "/releases".Length);
                    rewrites.Add("https://bmclapi2.bangbang93.com/maven" + p);
                    break;

                // Modrinth（接口 + CDN）
                case "api.modrinth.com":
                    // API calls go under a "/modrinth" prefix, while CDN file paths below are
                    // appended to the mirror root as they are.
                    rewrites.Add("https://mod.mcimirror.top/modrinth" + path);
                    break;
                case "cdn.modrinth.com":
                case "cdn-raw.modrinth.com":
                    rewrites.Add("https://mod.mcimirror.top" + path);
                    break;

                // GitHub（含其 Release 对象存储与原始文本）→ ghproxy 系加速
                case "github.com":
                case "objects.githubusercontent.com":
                case "raw.githubusercontent.com":
                    // The proxies take the complete original URL, scheme included, after their own
                    // root. The order of these two lines is the order in which they are tried.
                    rewrites.Add("https://ghproxy.net/" + url);
                    rewrites.Add("https://gh-proxy.com/" + url);
                    break;
            }

            foreach (string c in rewrites)
            {
                if (string.IsNullOrEmpty(c)) continue;
                // Because the comparison ignores case, a rewrite that differs from the input only
                // in letter case is also dropped.
                if (string.Equals(c, url, StringComparison.OrdinalIgnoreCase)) continue; // 改写结果恰好等于源址时跳过
                // Contains is case-sensitive, so it removes only exact duplicates while keeping
                // the order in which rewrites were added.
                if (!result.Contains(c)) result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// Adoptium（Temurin JRE）国内镜像：两个国内源均支持直接以文件名请求。
        /// </summary>
        public static List<string> JavaMirrors(int major, string fileName)
        {
            var list = new List<string>();
            // A non-positive major version or a blank file name yields no mirrors.
            if (major <= 0 || string.IsNullOrWhiteSpace(fileName)) return list;
            // The path is fixed to the x64 Windows JRE, so only the major version and the file
            // name vary. For example, (17, "x.zip") gives ".../adoptium/17/jre/x64/windows/x.zip".
            list.Add("https://mirror.nju.edu.cn/adoptium/" + major + "/jre/x64/windows/" + fileName);
            list.Add("https://mirrors.tuna.tsinghua.edu.cn/Adoptium/" + major + "/jre/x64/windows/" + fileName);
            return list;
        }

        /// <summary>Mojang 版本服务端直链（BMCLAPI 镜像）。</summary>
        public static string VersionServerUrl(string mcVersion)
        {
            // mcVersion is inserted without escaping or validation. A null value yields
            // "/version//server".
            return "https://bmclapi2.bangbang93.com/version/" + mcVersion + "/server";
        }

        /// <summary>判断某地址是否属于国内镜像域名。</summary>
        public static bool IsDomestic(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // This is a substring test over the whole URL, not a host comparison, so the marker
            // text anywhere in the path or query also counts as a mirror.
            return url.IndexOf("bangbang93.com", StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("ghproxy", StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("gh-proxy", StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("mcimirror.top", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
