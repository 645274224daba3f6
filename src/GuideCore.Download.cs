/*
 * Downloads an artifact into a cache folder named by its SHA-256 and returns the path only after
 * the size and hash have been checked. DownloadAsync holds an exclusive lock file for the whole
 * run. It first reuses an already verified final file or a full, verified leftover .part.
 * Otherwise it tries a segmented download for large files and falls back to SingleDownloadAsync.
 * Both write into the .part file and record state in .partial.json, and the .part is renamed to
 * the final name only after a whole-file hash check. Retryable failures are counted by one shared
 * FailureBudget.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LanveTix
{
    public sealed partial class GuideCore : IDisposable
    {
        /// <summary>
        /// If the caller's token cancels, the exception is rethrown and the resume data is kept;
        /// other failures come out as DownloadFailedException through Fail.
        /// </summary>
        public async Task<string> DownloadAsync(Artifact artifact, CancellationToken token)
        {
            // The folder is keyed by the lowercased hash, so artifacts with identical content
            // share one cache folder.
            ValidateArtifact(artifact); string dir = Path.Combine(cacheRoot, artifact.sha256.ToLowerInvariant()); RejectLinks(dir); Directory.CreateDirectory(dir);
            string path = SafePath(dir, artifact.fileName), part = path + ".part", meta = path + ".partial.json", lockPath = path + ".lock";
            RejectLinks(part); RejectLinks(meta); RejectLinks(lockPath);
            // FileShare.None means a second concurrent call for the same file name cannot open the
            // lock and so cannot write into the same .part; the lock is held until the method
            // returns.
            using (FileStream owner = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                if (Matches(path, artifact.bytes, artifact.sha256)) { Say("已使用完成校驗的下載檔案。", 100); return path; }
                // A file at the final path that failed Matches is removed so the later File.Move
                // does not collide with it.
                if (File.Exists(path)) File.Delete(path);
                // State with format 2 marks segmented progress, where the .part length does not
                // mean contiguous bytes, so the quick reuse of a full-length .part is attempted
                // only for other state.
                PartialDownload resume = ReadState(meta, artifact); bool segmented = resume != null && resume.format == 2;
                if (!segmented && File.Exists(part) && new FileInfo(part).Length == artifact.bytes && Matches(part, artifact.bytes, artifact.sha256)) { File.Move(part, path); DeleteQuietly(meta); Say("已完成上次下載內容的校驗。", 100); return path; }
                Log("開始下載 " + ShortUrl(artifact.url) + " 大小 " + artifact.bytes + " 既有進度 " + (segmented ? "分段" : resume != null ? "單線 " + (File.Exists(part) ? new FileInfo(part).Length : 0L) : "無"));
                FailureBudget budget = new FailureBudget(this);
                try
                {
                    // Segmenting is tried only when the size reaches SegmentThreshold and more
                    // than one connection is allowed.
                    bool parallel = artifact.bytes >= SegmentThreshold && MaxParallel > 1;
                    if (parallel)
                    {
                        bool supported = await SegmentedDownloadAsync(artifact, part, meta, resume, budget, token).ConfigureAwait(false);
                        // A false result means ranges are unsupported; the segmented leftovers are
                        // discarded because single mode cannot resume them.
                        if (!supported) { Log("伺服器不支援分段，改用單一連線"); DeleteQuietly(part); DeleteQuietly(meta); resume = null; parallel = false; }
                    }
                    // Segmented state is passed as null so single mode starts from zero.
                    if (!parallel) await SingleDownloadAsync(artifact, part, meta, segmented ? null : resume, budget, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { if (token.IsCancellationRequested) { Log("使用者停止下載，保留續傳資料"); throw; } throw Fail(budget, artifact, null); }
                catch (DownloadFailedException) { throw; }
                catch (Exception ex) { throw Fail(budget, artifact, ex); }
                Say("校驗下載內容…", 97);
                // Any hash mismatch deletes both files, so the next attempt starts clean.
                if (!Matches(part, artifact.bytes, artifact.sha256)) { Log("整檔校驗不符，清除這份下載：" + ShortUrl(artifact.url)); DeleteQuietly(part); DeleteQuietly(meta); throw new DownloadFailedException("下載完成了，但檔案校驗不符，可能是傳輸途中資料損壞。已清除這份下載，請再按一次，會重新下載。", 0, LastLogPath, null); }
                File.Move(part, path); DeleteQuietly(meta); Log("下載完成並通過校驗：" + ShortUrl(artifact.url)); Say("下載與校驗完成。", 100); return path;
            }
        }

        /// <summary>
        /// Loops until the full body is written, or the error is not retryable, or the budget runs
        /// out; each pass takes the resume offset from the current .part length.
        /// </summary>
        private async Task SingleDownloadAsync(Artifact artifact, string part, string meta, PartialDownload state, FailureBudget budget, CancellationToken token)
        {
            ProgressMeter meter = new ProgressMeter(this, artifact.fileName, artifact.bytes, 0);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                long offset = File.Exists(part) ? new FileInfo(part).Length : 0L;
                // Example: with bytes 1000 and a 400-byte .part, the request starts at 400; a
                // .part of 0 or 1000 bytes restarts at 0.
                bool canResume = state != null && state.format != 2 && offset > 0 && offset < artifact.bytes;
                if (!canResume) { offset = 0; DeleteQuietly(part); }
                long start = offset;
                try
                {
                    // Needs the remaining bytes plus 64 MB of headroom on the .part's drive.
                    Need(new DriveInfo(Path.GetPathRoot(part)).AvailableFreeSpace > artifact.bytes - offset + 64L * 1024 * 1024, "磁碟空間不足，請先釋放下載空間（至少需要 " + Mb(artifact.bytes - offset + 64L * 1024 * 1024) + " MB）。");
                    using (HttpResponseMessage response = await SendAsync(artifact.url, offset, canResume ? state.etag : null, token).ConfigureAwait(false))
                    {
                        CheckStatus(response);
                        // A 200 reply carries the whole body, so writing restarts at zero even if
                        // a range was asked for.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK) offset = 0;
                        if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                        {
                            System.Net.Http.Headers.ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                            // A 206 must cover exactly offset through bytes-1 of a bytes-long
                            // entity; with bytes 1000 and offset 400 that is 400-999/1000.
                            if (range == null || range.From != offset || range.Length != artifact.bytes || range.To != artifact.bytes - 1) { DeleteQuietly(part); DeleteQuietly(meta); Need(false, "續傳範圍不正確，已停止以避免損壞檔案。已清除這份下載，請再按一次重新下載。"); }
                        }
                        if (response.Content.Headers.ContentLength.HasValue) Need(response.Content.Headers.ContentLength.Value == artifact.bytes - offset, "下載大小與官網版本資料不一致。");
                        System.Net.Http.Headers.EntityTagHeaderValue tag = response.Headers.ETag;
                        // Only strong ETags are stored; a 206 without one keeps the previous tag.
                        string etag = tag != null && !tag.IsWeak ? tag.ToString() : null;
                        if (etag == null && response.StatusCode == System.Net.HttpStatusCode.PartialContent && canResume) etag = state.etag;
                        state = new PartialDownload { url = artifact.url, sha256 = artifact.sha256, bytes = artifact.bytes, etag = etag };
                        // The state is saved before any body bytes are written, so an interruption
                        // mid-stream still leaves data to resume from.
                        SaveJson(meta, state);
                        meter.Reset(offset);
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(part, offset > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            // Open (not Create) is used when offset is above zero, so earlier
                            // bytes survive and writing continues at offset.
                            output.Position = offset; byte[] buffer = new byte[128 * 1024]; long total = offset; int read;
                            while ((read = await ReadWithStallGuard(stream, buffer, buffer.Length, token).ConfigureAwait(false)) > 0)
                            {
                                Need(total + read <= artifact.bytes, "下載資料超過預期大小。");
                                await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false); total += read; meter.Add(read); budget.Progress();
                            }
                            // Flushes to disk before the length check.
                            output.Flush(true);
                            // A short body becomes an IOException, which the catch below may
                            // retry.
                            if (total != artifact.bytes) throw new IOException("連線提前結束（收到 " + total + " / " + artifact.bytes + " bytes）");
                        }
                    }
                    return;
                }
                catch (InvalidDataException) { throw; }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                    if (!IsRetryable(ex)) throw;
                    // After a 416, state is set to null, so the next pass restarts from zero.
                    if (ex is HttpStatusFailure && ((HttpStatusFailure)ex).Status == 416) { Log("伺服器回 416，清除續傳資料重新下載"); DeleteQuietly(part); DeleteQuietly(meta); state = null; }
                    long now = File.Exists(part) ? new FileInfo(part).Length : 0L;
                    Log("單線下載中斷 " + ShortUrl(artifact.url) + " 位置 " + start + "→" + now + " 原因 " + ex.GetType().Name + ": " + ex.Message);
                    // Register returns false once the budget is spent, and the original exception
                    // is rethrown.
                    int attempt; if (!budget.Register(ex, out attempt)) throw;
                    meter.Report("連線不穩，正在自動重試（第 " + attempt + " 次）… ");
                    TimeSpan wait = Backoff(attempt, ex);
                    await Task.Delay(wait, token).ConfigureAwait(false);
                }
            }
        }
    }
}
