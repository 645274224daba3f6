using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LanveTix
{
    public sealed partial class GuideCore : IDisposable
    {
        private Inspection Inspect(string selectedRoot, CancellationToken token)
        {
            // Inspects a chosen game folder against the current catalog, unpacks verified
            // archives, classifies download failures and keeps a daily diagnostic log. Inspect
            // checks every catalog version fingerprint by size and SHA-256 and insists on exactly
            // one match. It then checks required files, the executable and the launcher files, and
            // picks a patch for the matched version. ConfirmReadyAsync runs the same inspection
            // under a per-folder named mutex and also demands the current major version and the
            // specified executable. The download helpers turn HTTP statuses and exceptions into
            // retry decisions, pacing, resumable state and a user-facing failure message that
            // points at the log file.
            var catalog = Current(); string root = NormalizeRoot(selectedRoot); Say("辨識遊戲資料版本…", 0);
            var result = new Inspection { root = root };
            string exe = SafePath(root, "MapleStory.exe"); result.executableExists = File.Exists(exe); result.executableVersion = ReadExecutableVersion(exe);
            // These launcher values are provisional. They are overwritten further down, but they
            // stand as they are when the inspection returns early because no single version
            // matched.
            result.launcherInstalled = LauncherFilesMatch(root, catalog.launcher_v2, token);
            result.launcherMatches = result.launcherInstalled;
            result.nonAsciiFolders = NonAsciiFolders(root);
            // The lrpath set is optional. lrpathMatches starts true and turns false at the first
            // mismatching file. A file marked preserveExisting that already exists is skipped, so
            // the user's own copy never counts against it.
            if (catalog.lrpath != null) { result.lrpathAvailable = true;
                result.lrpathInstalled = File.Exists(SafePath(root, catalog.lrpath.entryPoint));
                result.lrpathMatches = true;
                foreach (var file in catalog.lrpath.files)
                {
                    token.ThrowIfCancellationRequested(); string path = SafePath(root, file.path);
                    if (!file.preserveExisting || !File.Exists(path))
                        if (!Matches(path, file.bytes, file.sha256)) { result.lrpathMatches = false; break; }
                }
            }
            // One inspection must find exactly one installed data version.
            var matches = new List<VersionFingerprint>(); var hashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Profiles often share files, so hashes are cached per path and each file is hashed at
            // most once. The cheap existence and length test runs first, and a file whose size
            // differs is never hashed.
            foreach (var profile in catalog.versions)
            {
                bool ok = true;
                foreach (var file in profile.files)
                {
                    token.ThrowIfCancellationRequested(); string path = SafePath(root, file.path);
                    if (!File.Exists(path) || new FileInfo(path).Length != file.bytes) { ok = false; break; }
                    string actual; if (!hashCache.TryGetValue(path, out actual)) { actual = Sha256(path); hashCache[path] = actual; }
                    if (!Same(actual, file.sha256)) { ok = false; break; }
                }
                if (ok) matches.Add(profile);
            }
            // Zero matches means unknown or mixed data; two or more means ambiguity. Either way
            // the result is marked incomplete and returned without a version, a major or a patch.
            if (matches.Count != 1)
            {
                result.incomplete = true;
                result.warnings.Add(matches.Count == 0 ? "無法確認遊戲版本，資料可能未解壓完整或混用不同版本。請重新選擇正確的遊戲資料夾。" : "遊戲版本辨識不明確，已停止自動修改。"); return result;
            }
            var profileMatch = matches[0]; result.version = profileMatch.version; result.major = profileMatch.major;
            result.IsCurrentMajor = Same(result.major, catalog.currentMajor);
            // Required files are checked only for existence and size, not hash. The first five
            // problems are named individually and the rest are summarised, so 8 bad files give 5
            // named warnings plus one "另有 3 個" line.
            int missing = 0;
            foreach (var file in profileMatch.requiredFiles)
            {
                token.ThrowIfCancellationRequested(); string path = SafePath(root, file.path);
                if (!File.Exists(path) || new FileInfo(path).Length != file.bytes)
                {
                    if (++missing <= 5) result.warnings.Add("資料檔缺少或大小不符：" + file.path);
                }
            }
            result.incomplete = missing > 0; if (missing > 5) result.warnings.Add("另有 " + (missing - 5) + " 個資料檔需要確認。");
            result.executableMatches = Matches(SafePath(root, "MapleStory.exe"), catalog.executable.bytes, catalog.executable.sha256);
            result.launcherMatches = true;
            // A mismatch here does not break the loop, so the duplicate-name scan below still runs
            // for every launcher file.
            foreach (var file in catalog.launcher_v2.files) {
                token.ThrowIfCancellationRequested(); string path = SafePath(root, file.path);
                if ((!file.preserveExisting || !File.Exists(path)) && !Matches(path, file.bytes, file.sha256)) result.launcherMatches = false;
                // Naming report: a same-type file whose name indicates prior
                // duplicate downloads. Reported, never deleted.
                string directory = Path.GetDirectoryName(path);
                if (Directory.Exists(directory)) foreach (string neighbor in Directory.GetFiles(directory)) {
                    // The stem and extension come from the expected path. A neighbour such as
                    // "name (1).exe", "name(2).exe" or one using a full-width parenthesis beside
                    // "name.exe" is reported. The expected file itself is excluded by the path
                    // comparison.
                    string name = Path.GetFileName(neighbor), stem = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
                    if (!Same(neighbor, path) && Same(Path.GetExtension(neighbor), extension) && (
                        name.StartsWith(stem + " (", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith(stem + "(", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith(stem + "（", StringComparison.OrdinalIgnoreCase))) result.duplicateNames.Add(Path.GetFileName(neighbor));
                }
            }
            // The same neighbour can be collected by more than one launcher file in the loop, so
            // names are collapsed case-insensitively before counting.
            result.duplicateNames = result.duplicateNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (result.duplicateNames.Count > 0) result.warnings.Add("發現可能重複下載的登入器檔名；工具會使用正式檔名，不會建立 (1) 副本，也不會刪除你的其他檔案。");
            result.launcherInstalled = result.launcherMatches; result.launcherPath = SafePath(root, catalog.launcher_v2.entryPoint);
            // A patch is looked up only for a complete folder. FirstOrDefault leaves it null when
            // the catalog has no patch starting from this version and major.
            if (!result.incomplete) result.patch = catalog.patches.FirstOrDefault(p => Same(p.fromVersion, result.version) && Same(p.fromMajor, result.major));
            Say("已辨識原生資料版本 V" + result.version + (result.incomplete ? "，檔案不完整" : ""), 100); return result;
        }

        // Diagnosis: a plain-text record of what the worker decided and why,
        // so a customer's problem can be answered.
        public string LastLogPath { get { return LogFile(); } }
        /// <summary>
        /// One file per local calendar day, for example guide-20240131.log. A null return disables
        /// logging and makes LastLogPath null.
        /// </summary>
        private string LogFile()
        {
            if (string.IsNullOrEmpty(LogDirectory)) return null;
            return Path.Combine(LogDirectory, "guide-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }
        public void Log(string message)
        {
            try
            {
                string file = LogFile(); if (file == null) return;
                // logGate serialises appends from concurrent tasks in this instance. The encoding
                // is UTF-8 without a byte-order mark.
                lock (logGate)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(file,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch { /* logging must never break an update */ }
        }
        /// <summary>
        /// Deletes only guide-*.log files last written more than 14 days ago. Any error just stops
        /// the sweep.
        /// </summary>
        private void CleanupOldLogs()
        {
            try
            {
                if (string.IsNullOrEmpty(LogDirectory) || !Directory.Exists(LogDirectory)) return;
                foreach (string file in Directory.GetFiles(LogDirectory, "guide-*.log"))
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14)) File.Delete(file);
            }
            catch { }
        }
        private static string ShortUrl(string url)
        {
            try { Uri u = new Uri(url); return u.Host + u.AbsolutePath; }
            catch { return url; }
        }
        /// <summary>
        /// Below 10 MiB one decimal is shown, above it none. For example 5,242,880 bytes gives
        /// "5.0" and 15,728,640 gives "15".
        /// </summary>
        private static string Mb(long bytes)
        {
            double mb = bytes / 1048576.0;
            return mb.ToString(bytes >= 10 * 1048576L ? "0" : "0.0");
        }
        // A status that no retry can change.
        private static bool IsFatalStatus(int status)
        {
            return status == 401 || status == 403 || status == 404 || status == 410 || status == 451;
        }
        // Only network and server trouble is weather; everything else is fatal.
        private static bool IsRetryable(Exception ex)
        {
            // Any status outside the fatal list, including 429 and 5xx, counts as retryable, as do
            // the listed transport and cancellation exceptions. Every other exception type is not
            // retried.
            if (ex is HttpStatusFailure) return !IsFatalStatus(((HttpStatusFailure)ex).Status);
            return ex is IOException || ex is HttpRequestException ||
                   ex is OperationCanceledException || ex is WebException ||
                   ex is ObjectDisposedException;
        }
        private static void CheckStatus(HttpResponseMessage response)
        {
            int code = (int)response.StatusCode;
            // Only 200 and 206 (partial content for resumed ranges) pass. Every other status
            // becomes an HttpStatusFailure that carries any Retry-After wait.
            if (code == 200 || code == 206) return;
            TimeSpan? wait = null;
            try
            {
                RetryConditionHeaderValue retryAfter = response.Headers.RetryAfter;
                if (retryAfter != null)
                {
                    // A delta is used as given. A date is converted to a span from now, and that
                    // span is negative if the date has already passed.
                    if (retryAfter.Delta.HasValue) wait = retryAfter.Delta;
                    else if (retryAfter.Date.HasValue)
                        wait = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                }
            }
            catch { /* a format we cannot read; keep our own pacing */ }
            throw new HttpStatusFailure(code, wait);
        }
        // Exponential pacing, clamped, honoring a server's Retry-After.
        private TimeSpan Backoff(int failures, Exception ex)
        {
            long baseMs = Math.Max(0, RetryDelayMilliseconds);
            // The wait doubles per failure up to 30 times the base. With base 1000 ms, failures 1
            // to 5 give 1, 2, 4, 8 and 16 s, and failure 6 onward gives 30 s. A failure count of 0
            // behaves like 1.
            long delay = Math.Min(baseMs * 30, baseMs * (1L << Math.Min(5, Math.Max(0, failures - 1))));
            HttpStatusFailure status = ex as HttpStatusFailure;
            // Retry-After can only lengthen the wait, never shorten it, and is capped at 60 s. A
            // negative value changes nothing, and it is ignored entirely when the base delay is
            // zero.
            if (status != null && status.RetryAfter.HasValue && baseMs > 0)
                delay = Math.Max(delay, Math.Min(60000, (long)status.RetryAfter.Value.TotalMilliseconds));
            return TimeSpan.FromMilliseconds(delay);
        }
        private PartialDownload ReadState(string meta, Artifact artifact)
        {
            try
            {
                if (!File.Exists(meta)) return null;
                PartialDownload state = json.Deserialize<PartialDownload>(File.ReadAllText(meta));
                // Resume metadata must describe the same URL, hash and size as the artifact.
                // Anything else, including an unreadable file, returns null, which means starting
                // over.
                if (state == null || state.url != artifact.url || !Same(state.sha256, artifact.sha256) || state.bytes != artifact.bytes) return null;
                // A weak validator is not byte-range exact. Disallow
                // continuation rather than ever trusting the wrong generation.
                if (string.IsNullOrWhiteSpace(state.etag) || state.etag.StartsWith("W/", StringComparison.OrdinalIgnoreCase)) return null;
                return state;
            }
            catch { return null; }
        }
        private static void DeleteQuietly(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        /// <summary>
        /// When ex is null, the budget's last exception and status are used. Checks run in order:
        /// an InvalidDataException message is shown as is, then 403, 404/410, 429/5xx, and finally
        /// a generic network message. The log-file footer is added only when logging is configured.
        /// </summary>
        private DownloadFailedException Fail(FailureBudget budget, Artifact artifact, Exception ex)
        {
            Exception cause = ex ?? budget.Last;
            HttpStatusFailure status = cause as HttpStatusFailure;
            int code = status != null ? status.Status : budget.LastStatus;
            Log("下載失敗 " + ShortUrl(artifact.url) + " 狀態 " + code + " 原因 " +
                (cause == null ? "未知" : cause.GetType().Name + ": " + cause.Message));
            string support = LastLogPath;
            string footer = support == null ? "" :
                "\r\n\r\n如果一直失敗，請把記錄檔傳給客服：\r\n" + support;
            if (cause is InvalidDataException)
                return new DownloadFailedException(
                    cause.Message + footer, code, support, cause);
            if (code == 403)
                return new DownloadFailedException(
                    "下載被載點拒絕（HTTP 403）。\r\n" +
                    "最常見的原因是開著 VPN、遊戲加速器或代理。請先關閉它們，" +
                    "再按一次繼續，已下載的部分會保留。" + footer, code, support, cause);
            if (code == 404 || code == 410)
                return new DownloadFailedException(
                    "官網上的檔案已經更新（HTTP " + code + "）。" +
                    "請關閉助手後重新開啟，再試一次。" + footer, code, support, cause);
            if (code == 429 || code >= 500)
                return new DownloadFailedException(
                    "載點暫時忙碌（HTTP " + code + "）。" +
                    "已下載的部分會保留，請過幾分鐘再按一次繼續。" + footer, code, support, cause);
            return new DownloadFailedException(
                "網路連線一直中斷，暫時無法完成下載。\r\n" +
                "已下載的部分會保留，網路穩定後再按一次，就會從中斷的地方繼續。" + footer,
                code, support, cause);
        }
        private void SaveJson(string path, object value)
        {
            RejectLinks(path);
            // Writing to a side file, flushing it to disk and then swapping it in means a reader
            // never sees half-written JSON.
            string temp = path + ".writing"; RejectLinks(temp); byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value));
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        public Task<string> ExtractArchiveAsync(ArchiveArtifact artifact, string archive, CancellationToken token) { return Task.Run(() => ExtractArchive(artifact, archive, token), token); }
        private string ExtractArchive(ArchiveArtifact artifact, string archive, CancellationToken token)
        {
            // The whole archive is verified against its catalog size and hash before it is opened.
            ValidateArchive(artifact); Need(Matches(archive, artifact.bytes, artifact.sha256), "安裝壓縮檔校驗失敗。");
            // The drive holding cacheRoot must have room for the sum of the uncompressed file
            // sizes plus a 64 MiB margin.
            Need(new DriveInfo(Path.GetPathRoot(cacheRoot)).AvailableFreeSpace > artifact.files.Sum(f => f.bytes) + 64L * 1048576L, "磁碟空間不足，無法解壓縮安裝檔。");
            // Each call gets a fresh folder, named with a hash prefix and a GUID, so repeated
            // extractions never collide. Callers receive this path.
            string output = Path.Combine(cacheRoot, "extract-" + artifact.sha256.Substring(0, 12) + "-" + Guid.NewGuid().ToString("N")); RejectLinks(output); Directory.CreateDirectory(output);
            // Allowed paths are keyed with forward slashes, case-insensitively. seen rejects an
            // entry that appears twice in the zip.
            var expected = artifact.files.ToDictionary(f => f.path.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entry names are decoded with code page 936 when the artifact says gbk, and as UTF-8
            // otherwise.
            var encoding = Same(artifact.zipEncoding, "gbk") ? Encoding.GetEncoding(936) : Encoding.UTF8;
            using (var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, false, encoding))
            {
                Need(zip.Entries.Count <= 8000, "壓縮檔項目過多。");
                foreach (var entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested(); string name = entry.FullName.Replace('\\', '/');
                    // A directory entry is accepted only if at least one expected file lies
                    // beneath it. It creates nothing by itself.
                    if (name.EndsWith("/")) { ValidateRelative(name.TrimEnd('/')); Need(expected.Keys.Any(p => p.StartsWith(name, StringComparison.OrdinalIgnoreCase)), "壓縮檔包含未核准資料夾。"); continue; }
                    ValidateRelative(name); FileSpec file; Need(expected.TryGetValue(name, out file) && seen.Add(name), "壓縮檔包含未核准或重複檔案。");
                    // The entry's declared length is checked here; CopyLimited separately enforces
                    // the length actually read.
                    Need(entry.Length == file.bytes, "壓縮檔內容大小不符。");
                    var modeProperty = typeof(System.IO.Compression.ZipArchiveEntry).GetProperty("ExternalAttributes");
                    // When present, the upper 16 bits hold a Unix mode, where file type 0xA000 is
                    // a symbolic link. The low bit 0x400 is the Windows reparse-point attribute.
                    // Either one rejects the archive.
                    if (modeProperty != null) { int mode = (int)modeProperty.GetValue(entry, null); Need((mode >> 16 & 0xF000) != 0xA000 && (mode & 0x400) == 0, "壓縮檔包含連結項目。"); }
                    string destination = SafePath(output, file.path); Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // CreateNew makes the extraction fail if a destination file somehow already
                    // exists.
                    using (var input = entry.Open()) using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { CopyLimited(input, target, file.bytes, token); target.Flush(true); }
                    Need(Matches(destination, file.bytes, file.sha256), "解壓縮後校驗失敗：" + file.path); Say("解壓縮並校驗：" + file.path, (int)(100.0 * seen.Count / expected.Count));
                }
            }
            // Every approved file must have appeared; a partial archive fails after extraction.
            Need(seen.Count == expected.Count, "壓縮檔缺少必要檔案。"); return output;
        }
        private static void CopyLimited(Stream source, Stream target, long expected, CancellationToken token)
        {
            // Uses a 128 KiB buffer. A chunk that would push the total past expected fails before
            // it is written, and a stream that ends short fails after the loop.
            var buffer = new byte[131072]; long total = 0; int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested(); Need(total + count <= expected, "檔案超過預期大小。");
                target.Write(buffer, 0, count); total += count;
            }
            Need(total == expected, "檔案內容不完整。");
        }
        private void RequireCurrent(Inspection result, bool executable)
        {
            // The inspection must be complete and on the catalog's current major. The executable
            // check is applied only when requested.
            Need(!result.incomplete && result.IsCurrentMajor, "請先完成遊戲主版本升版，再安裝主程式與登入器。");
            if (executable) Need(result.executableMatches, "請先更新為目前指定主程式，再安裝登入器。");
        }

        // Only one tool may update a game folder at a time; the folder's
        // normalized path names the shared lock.
        public Task<Inspection> ConfirmReadyAsync(string selectedRoot, CancellationToken token)
        {
            return Task.Run(() =>
            {
                string root = NormalizeRoot(selectedRoot); string key;
                // The lock key is SHA-256 of the upper-cased normalised root, so spellings of the
                // same path that differ only in case share one lock.
                using (var sha = SHA256.Create()) key = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
                using (var gate = new Mutex(false, "Local\\DormeRixDowngrade-" + key))
                {
                    bool owned = false;
                    try
                    {
                        // WaitOne(0) never waits. A mutex abandoned by a process that died counts
                        // as acquired, and ReleaseMutex runs only when ownership was gained.
                        try { owned = gate.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                        Need(owned, "另一個工具正在更新這個遊戲資料夾，請等待完成。");
                        token.ThrowIfCancellationRequested();
                        AssertFolderIdle(root); CheckNoPending(root);
                        // Order matters: lock, idle and pending checks, then a fresh inspection,
                        // then the current-major and executable requirement, then launcher
                        // verification.
                        var result = Inspect(root, token); RequireCurrent(result, true);
                        VerifyLauncherFiles(root, Current().launcher_v2, token);
                        return result;
                    }
                    finally { if (owned) gate.ReleaseMutex(); }
                }
            }, token);
        }
    }
}
