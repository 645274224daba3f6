/*
 * Fetches the release catalog from the download page and adds a helper that lists subdirectories.
 * LoadCatalogAsync makes up to three attempts through LoadCatalogOnceAsync. Each attempt streams
 * the response body through ReadAsync, which uses ReadWithStallGuard so that a read that stops
 * making progress ends the attempt. The body is size-capped, strictly decoded and validated before
 * it replaces the shared catalog field. SafeSubdirectories is independent of the catalog path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace LanveTix
{
    public sealed partial class GuideCore : IDisposable
    {
        private async Task<int> ReadAsync(Stream stream, byte[] buffer, CancellationToken token)
        {
            return await ReadWithStallGuard(stream, buffer, buffer.Length, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Races the read against a delay of StallSeconds (at least one second). If the delay wins,
        /// it disposes the stream and throws StallException, or throws OperationCanceledException
        /// if the caller cancelled.
        /// </summary>
        private async Task<int> ReadWithStallGuard(Stream stream, byte[] buffer, int count, CancellationToken token)
        {
            var read = stream.ReadAsync(buffer, 0, count, token);
            // A read that has already finished skips creating the timer and the linked token
            // source.
            if (read.IsCompleted) return await read.ConfigureAwait(false);

            using (var stallTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var stall = Task.Delay(TimeSpan.FromSeconds(Math.Max(1, StallSeconds)), stallTokenSource.Token);
                var completed = await Task.WhenAny(read, stall).ConfigureAwait(false);
                if (ReferenceEquals(completed, read))
                {
                    // Cancels the pending delay so its timer does not outlive a successful read.
                    stallTokenSource.Cancel();
                    return await read.ConfigureAwait(false);
                }

                // Closing the stream aborts the stalled read; its fault is
                // observed so it does not surface as an unobserved exception.
                try { stream.Dispose(); }
                catch (Exception) { }
                read.ContinueWith(t => { var ignored = t.Exception; },
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                // The linked delay also ends early on caller cancellation, so this check reports
                // cancellation instead of a stall.
                token.ThrowIfCancellationRequested();
                throw new StallException(StallSeconds);
            }
        }

        private async Task<ReleaseCatalog> LoadCatalogOnceAsync(CancellationToken token)
        {
            // The current download page is the live source of truth.
            // If the web page is unavailable, stop here and never fall back
            // to a possibly stale local version.
            Say("讀取官網目前版本…", 0);
            using (var response = await SendAsync(releaseUrl, 0, null, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // EnsureSuccessStatusCode accepts any 2xx code, but only 200 carries a full
                // catalog. For example, 206 passes the first check and fails here.
                Need(response.StatusCode == System.Net.HttpStatusCode.OK, "官網版本回應不完整。");
                // The declared length rejects oversized bodies early. The per-chunk check below
                // still applies when the header is missing or understates the size.
                if (response.Content.Headers.ContentLength.HasValue)
                    Need(response.Content.Headers.ContentLength.Value <= MaxCatalogBytes, "版本資料過大。");
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buffer = new byte[32 * 1024];
                    int n;
                    while ((n = await ReadAsync(stream, buffer, token).ConfigureAwait(false)) > 0)
                    {
                        Need(ms.Length + n <= MaxCatalogBytes, "版本資料過大。");
                        ms.Write(buffer, 0, n);
                    }
                    // The decoder throws on invalid UTF-8 rather than substituting characters, and
                    // a leading BOM is trimmed before JSON parsing.
                    ReleaseCatalog fresh = json.Deserialize<ReleaseCatalog>(new UTF8Encoding(false, true).GetString(ms.ToArray()).TrimStart('\uFEFF'));
                    ValidateCatalog(fresh);
                    // The shared field is replaced only after validation passes, so a bad response
                    // leaves the previous catalog in place.
                    catalog = fresh;
                    Say("目前版本：V" + fresh.currentVersion, 100);
                    return fresh;
                }
            }
        }

        public async Task<ReleaseCatalog> LoadCatalogAsync(CancellationToken token)
        {
            // Allows up to three attempts. Cancellation, InvalidDataException and non-retryable
            // errors are rethrown at once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await LoadCatalogOnceAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Do not queue click after click against a busy connection.
                    // Retry once or twice automatically, but make corrupt data fail fast.
                    if (token.IsCancellationRequested || attempt >= 3 || ex is InvalidDataException || !IsRetryable(ex)) throw;
                    Log("讀取官網版本失敗（第 " + attempt + " 次）：" + ex.GetType().Name + ": " + ex.Message);
                    Say("連線不穩，正在重新讀取官網版本…", 0);
                }
                // The backoff grows linearly. If RetryDelayMilliseconds were 500, the waits would
                // be 500 ms and then 1000 ms. The delay also honours the token.
                await Task.Delay(Math.Max(0, RetryDelayMilliseconds) * attempt, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// As an iterator, this runs only when enumerated. An unreadable directory yields nothing
        /// instead of throwing.
        /// </summary>
        private static IEnumerable<string> SafeSubdirectories(string d)
        {
            string[] dirs;
            try { dirs = Directory.GetDirectories(d); }
            catch (UnauthorizedAccessException) { yield break; }
            catch (IOException) { yield break; }

            foreach (string sub in dirs)
            {
                bool reparse;
                try
                {
                    reparse = (new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0;
                }
                catch (Exception) { reparse = true; }

                string name = Path.GetFileName(sub);
                // Entries whose names start with a dot are also left out.
                if (reparse || name.StartsWith(".", StringComparison.Ordinal)) continue;
                yield return sub;
            }
        }
    }
}
