/*
 * Downloads a URL to a file, trying several candidate URLs in turn and splitting large files into
 * byte ranges that parallel workers fetch. DownloadAsync removes duplicate URLs and passes each
 * one to DownloadCoreAsync. That method probes the file's size and range support, then chooses a
 * segmented or a single-stream transfer, and drops back to a single stream if any segment fails.
 * Segment workers share one pre-sized file, a chunk counter and a byte total, all updated with
 * Interlocked, while the calling task polls that total to report progress. All progress goes
 * through Report, which works out the completion fraction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ELTARO.Services
{
    public static class FastDownload
    {
        /// <summary>
        /// Files shorter than this (2 MiB), or from servers without range support, go straight to a
        /// single stream.
        /// </summary>
        const long ParallelThreshold = 2L * 1024 * 1024;
        /// <summary>
        /// Lower bound for a segment chunk, and also the bytes-per-connection divisor used when
        /// choosing how many connections to open.
        /// </summary>
        const int MinChunk = 1024 * 1024;
        /// <summary>
        /// Upper bound for a segment chunk; together with MinChunk it keeps every chunk except the
        /// last between 1 and 2 MiB.
        /// </summary>
        const long MaxChunk = 2L * 1024 * 1024;

        /// <summary>
        /// Treats one URL as a one-item candidate list.
        /// </summary>
        public static Task DownloadAsync(string url, string dest, IProgress<DlProgress> progress, CancellationToken ct, int connections = 8)
        {
            return DownloadAsync(new[] { url }, dest, progress, ct, connections);
        }

        public static async Task DownloadAsync(IEnumerable<string> urls, string dest, IProgress<DlProgress> progress, CancellationToken ct, int connections = 8)
        {
            // Blank and repeated URLs are dropped and first-seen order is kept, so a duplicate
            // address is never attempted twice.
            var list = new List<string>();
            if (urls != null) foreach (var u in urls)
            {
                if (string.IsNullOrWhiteSpace(u) || list.Contains(u)) continue;
                list.Add(u);
            }
            // An empty or null candidate list throws before any network work starts.
            if (list.Count == 0) throw new InvalidOperationException("没有可用的下载地址。");
            Exception last = null;
            for (int i = 0; i < list.Count; i++)
            {
                // Each attempt gets its own token linked to the caller's, so a per-attempt time
                // limit can stop one URL without cancelling the whole call.
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Every URL except the last is cut off after 8 minutes so the next candidate
                    // gets a turn; the last URL runs until it finishes or the caller cancels.
                    if (i < list.Count - 1) attempt.CancelAfter(TimeSpan.FromMinutes(8));
                    // On success the method returns at once. A cancellation not raised by the
                    // caller's token can only be the 8-minute limit and is recorded as a timeout.
                    // Any other error is recorded, and the loop moves on to the next URL.
                    try { await DownloadCoreAsync(list[i], dest, progress, attempt.Token, connections).ConfigureAwait(false); return; }
                    catch (OperationCanceledException) { if (ct.IsCancellationRequested) throw; last = new TimeoutException("下载超时"); }
                    catch (Exception ex) { last = ex; }
                }
            }
            // Only the last failure is kept; its message is wrapped and it becomes the inner
            // exception.
            throw new InvalidOperationException("下载失败：" + (last == null ? "未知错误" : last.Message), last);
        }

        static async Task DownloadCoreAsync(string url, string dest, IProgress<DlProgress> progress, CancellationToken ct, int connections)
        {
            string dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // The probe never throws except on caller cancellation; an unknown size comes back as
            // -1 and leads to a single-stream download.
            ProbeInfo probe = await ProbeAsync(url, ct).ConfigureAwait(false);

            if (probe.SupportsRange && probe.Length >= ParallelThreshold)
            {
                // One connection per MiB, capped by connections. For example, 5 MiB with 8
                // connections gives min(8, 5) = 5, and exactly 2 MiB gives 2.
                int n = (int)Math.Min(connections, Math.Max(1, probe.Length / MinChunk));
                if (n > 1)
                {
                    // If any segment fails for a reason other than cancellation, the whole file is
                    // downloaded again as one stream.
                    try { await DownloadSegmentsAsync(url, dest, probe.Length, n, progress, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch
                    {
                        await DownloadSingleAsync(url, dest, progress, ct).ConfigureAwait(false);
                    }
                    return;
                }
            }

            await DownloadSingleAsync(url, dest, progress, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Length stays -1 when the size could not be found.
        /// </summary>
        sealed class ProbeInfo { public bool SupportsRange; public long Length = -1; }

        static async Task<ProbeInfo> ProbeAsync(string url, CancellationToken ct)
        {
            var info = new ProbeInfo();
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Head, url))
                using (var resp = await Web.DownloadClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        info.Length = resp.Content.Headers.ContentLength ?? -1;
                        var ar = resp.Headers.AcceptRanges;
                        info.SupportsRange = ar != null && ar.Contains("bytes");
                        // A successful HEAD with a positive length is enough. A failed status, a
                        // missing length or an exception leads on to a one-byte ranged GET.
                        if (info.Length > 0) return info;
                    }
                }
            }
            catch (OperationCanceledException) { if (ct.IsCancellationRequested) throw; }
            catch { }

            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // Requests byte 0 only. A 206 reply proves that ranges work, and its
                    // Content-Range carries the full size; for example, "bytes 0-0/5242880" gives
                    // 5242880.
                    req.Headers.Range = new RangeHeaderValue(0, 0);
                    using (var resp = await Web.DownloadClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        if (resp.StatusCode == HttpStatusCode.PartialContent)
                        {
                            info.SupportsRange = true;
                            var cr = resp.Content.Headers.ContentRange;
                            if (cr != null && cr.Length.HasValue) info.Length = cr.Length.Value;
                        }
                        else if (resp.IsSuccessStatusCode)
                        {
                            // The server ignored the range. The size comes from Content-Length,
                            // and range support is left as the HEAD step set it.
                            info.Length = resp.Content.Headers.ContentLength ?? -1;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { if (ct.IsCancellationRequested) throw; }
            catch { }

            return info;
        }

        static async Task DownloadSegmentsAsync(string url, string dest, long length, int n, IProgress<DlProgress> progress, CancellationToken ct)
        {
            // The file is created at full length first so every worker can open it with
            // FileMode.Open and seek to its own offset. FileShare.ReadWrite lets all the workers
            // hold handles at the same time.
            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                fs.SetLength(length);
            }

            // Aims for four chunks per connection within the 1 to 2 MiB bounds. For 100 MiB and 8
            // connections, 104857600/32 is capped to 2 MiB, giving 50 chunks. For 5 MiB and 5
            // connections, 262144 is raised to 1 MiB, giving 5 chunks.
            long chunk = Math.Max(MinChunk, Math.Min(MaxChunk, length / (n * 4)));
            // Ceiling division, so a short tail still gets its own chunk.
            int totalChunks = (int)((length + chunk - 1) / chunk);

            // Starts at -1 because Interlocked.Increment returns the new value, so the first chunk
            // claimed is chunk 0.
            int nextIndex = -1;
            long received = 0;

            var tasks = new List<Task>(n);
            // Each worker keeps claiming the next free chunk index until none remain, so faster
            // connections end up fetching more chunks.
            for (int i = 0; i < n; i++) tasks.Add(Worker());

            Task all = Task.WhenAll(tasks);
            Stopwatch sw = Stopwatch.StartNew();
            long lastBytes = 0; double lastSec = 0;

            while (!all.IsCompleted)
            {
                // If the caller cancels, polling stops, and the await below brings out the
                // workers' own cancellation.
                try { await Task.Delay(200, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                long rec = Interlocked.Read(ref received);
                double now = sw.Elapsed.TotalSeconds;
                // Bytes gained since the last poll, divided by the elapsed time with a floor of
                // 0.05 s so a very short interval cannot blow the speed up.
                double speed = (rec - lastBytes) / Math.Max(0.05, now - lastSec);
                lastBytes = rec; lastSec = now;
                Report(progress, rec, length, speed);
            }

            await all.ConfigureAwait(false);
            // After all workers finish, the total is forced to the file length so the last report
            // shows completion. The speed is averaged over the whole run with a floor of 0.2 s.
            Interlocked.Exchange(ref received, length);
            Report(progress, length, length, length / Math.Max(0.2, sw.Elapsed.TotalSeconds));

            async Task Worker()
            {
                for (;;)
                {
                    int idx = Interlocked.Increment(ref nextIndex);
                    if (idx >= totalChunks) break;
                    // Chunk idx covers idx*chunk through idx*chunk+chunk-1, clipped at the last
                    // byte. With 5 MiB split into 1 MiB chunks, idx 4 covers 4194304 to 5242879.
                    long start = idx * chunk;
                    long end = Math.Min(length - 1, start + chunk - 1);
                    await FetchSegmentAsync(url, dest, start, end, c => Interlocked.Add(ref received, c), ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Writes the inclusive range start..end to the same offsets in dest and reports each
        /// buffer's byte count through add.
        /// </summary>
        static async Task FetchSegmentAsync(string url, string dest, long start, long end, Action<int> add, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.Range = new RangeHeaderValue(start, end);
                using (var resp = await Web.DownloadClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    // Only a 206 reply holds just this range. Any other answer, such as a 200 with
                    // the whole file, throws, and the caller falls back to a single stream.
                    if (resp.StatusCode != HttpStatusCode.PartialContent)
                        throw new HttpRequestException("服务器未按范围返回数据（" + (int)resp.StatusCode + "）");
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(dest, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 81920, true))
                    {
                        dst.Seek(start, SeekOrigin.Begin);
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            // Counted only after the write completes, so the shared total never
                            // runs ahead of the data on disk.
                            add(read);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Streams the whole response into dest. It replaces any existing file, including one left
        /// partly written by a failed segmented attempt.
        /// </summary>
        static async Task DownloadSingleAsync(string url, string dest, IProgress<DlProgress> progress, CancellationToken ct)
        {
            using (var resp = await Web.DownloadClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // A non-success status throws here, and DownloadAsync records the error and moves
                // on to the next URL.
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? -1;
                long read = 0;
                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    Stopwatch sw = Stopwatch.StartNew();
                    long lastBytes = 0; double lastSec = 0;
                    int n;
                    while ((n = await src.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                        read += n;
                        double now = sw.Elapsed.TotalSeconds;
                        // Reports at most about five times a second; the speed covers only the
                        // bytes read since the last report.
                        if (now - lastSec > 0.2)
                        {
                            Report(progress, read, total, (read - lastBytes) / Math.Max(0.05, now - lastSec));
                            lastBytes = read; lastSec = now;
                        }
                    }
                    // When the size was unknown, the bytes read are used as the total so the last
                    // report shows a fraction of 1.
                    Report(progress, read, total > 0 ? total : read, read / Math.Max(0.2, sw.Elapsed.TotalSeconds));
                }
            }
        }

        /// <summary>
        /// Fraction is -1 when the total is unknown (0 or less) and is capped at 1.0. Nothing
        /// happens when no progress sink is given.
        /// </summary>
        static void Report(IProgress<DlProgress> progress, long received, long total, double speed)
        {
            if (progress == null) return;
            progress.Report(new DlProgress { Received = received, Total = total, Speed = speed,
                Fraction = total > 0 ? Math.Min(1.0, (double)received / total) : -1 });
        }

        /// <summary>
        /// Reads a whole response as text through Web.Client rather than the download client, and
        /// throws on a non-success status.
        /// </summary>
        public static async Task<string> GetStringAsync(string url, CancellationToken ct)
        {
            using (var resp = await Web.Client.GetAsync(url, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }
}
