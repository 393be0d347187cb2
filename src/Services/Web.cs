/*
 * Keeps two shared HttpClient instances made by one factory: a client with a 30-second timeout for
 * API calls, and a client with no overall timeout for long downloads. Both decompress gzip and
 * deflate and send a User-Agent carrying UpdateService.CurrentVersion. GetStringAsync and
 * GetJsonAsync read the Client property at each call, so they use whatever client is assigned at
 * that moment. Human formats byte counts.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ELTARO.Services
{
    /// <summary>共享的 HttpClient：Client 用于接口请求，DownloadClient 用于大文件下载（不设总超时）。</summary>
    public static class Web
    {
        /// <summary>
        /// Both clients are built once during static initialization. Assigning a new client through
        /// the setter does not dispose the old one.
        /// </summary>
        public static HttpClient Client { get; set; } = Create(TimeSpan.FromSeconds(30));
        public static HttpClient DownloadClient { get; set; } = Create(Timeout.InfiniteTimeSpan);

        static HttpClient Create(TimeSpan timeout)
        {
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            var client = new HttpClient(handler) { Timeout = timeout };
            // The version is read only when the client is created, so later version changes do not
            // reach an existing client.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ELTARO/" + UpdateService.CurrentVersion);
            return client;
        }

        /// <summary>普通 GET；非成功状态码抛出异常。</summary>
        public static async Task<string> GetStringAsync(string url)
        {
            using (var resp = await Client.GetAsync(url).ConfigureAwait(false))
            {
                // A non-2xx status throws here before the body is read. The using block disposes
                // the response on both the success and the throw path.
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        public static async Task<object> GetJsonAsync(string url)
        {
            // A failed request throws before Json.Parse sees any text.
            return Json.Parse(await GetStringAsync(url).ConfigureAwait(false));
        }

        /// <summary>字节数的可读形式（1024 进制），如 1572864 → "1.5 MB"。</summary>
        public static string Human(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            // Divides by 1024 until the value is below 1024 or the unit reaches TB. For example,
            // 1572864 becomes 1536 and then 1.5, giving "1.5 MB". Values of zero or below stay in
            // B, and plain bytes print without a decimal ("1023 B"). Anything past TB stays in TB,
            // for example "2048.0 TB".
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return (u == 0 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.0", CultureInfo.InvariantCulture)) + " " + units[u];
        }
    }
}
