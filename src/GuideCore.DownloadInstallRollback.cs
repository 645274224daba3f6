/*
 * Installs a set of verified files into a game folder and undoes them on failure, coordinating
 * through a journal file and a per-folder named mutex. Install stages every changed file in a
 * hidden work folder inside the root, then swaps each one in, moving any original aside, and saves
 * the journal after each step. When anything throws, Rollback walks the journal backwards to
 * restore originals. RecoverPendingAsync replays Rollback for journals left unfinished by an
 * earlier run. The nested types and OpenResponseAsync handle download failures, retry budgets,
 * progress text, chunked segments and redirects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

namespace LanveTix {
// ======================================================================
//  下載 / 安裝 / 復原
// ======================================================================

// HTTP 失敗附狀態碼與紀錄檔路徑，讓 GUI 能告訴使用者真正原因。
public sealed partial class GuideCore : IDisposable {

    /// <summary>
    /// Holds the folder mutex for the whole run and refuses to start while other unfinished
    /// journals exist. It stages every file before touching the game folder, so a failed download
    /// or copy leaves the folder untouched.
    /// </summary>
    InstallResult Install(string selectedRoot, string operation, IEnumerable<FileSpec> specs, Dictionary<string,string> sources, CancellationToken token) {
        var root = NormalizeRoot(selectedRoot);
        string hash;
        // The mutex name comes from a hash of the upper-cased root, so different spellings of the
        // same path share one lock; RecoverPendingAsync builds the same name, so install and
        // recovery exclude each other.
        using(var sha = SHA256.Create()) hash = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        using(var gameLock = new Mutex(false, @"Local\DormeRixDowngrade-" + hash)) {
            bool ownsLock = false;
            try {
                // WaitOne(0) does not wait; a mutex abandoned by a crashed holder is treated as
                // acquired.
                try { ownsLock = gameLock.WaitOne(0); } catch(AbandonedMutexException) { ownsLock = true; }
                Need(ownsLock, "另一個工具正在更新這個遊戲資料夾，請等待完成。");
                // 先確認遊戲與登入器都關閉，再動任何檔案。
                AssertFolderIdle(root);
                CheckNoPending(root);
                token.ThrowIfCancellationRequested();
                // 先核對目前檔案，確認升版不會被夾在兩個版本之間。
                RequireCurrent(Inspect(root, token), operation == "登入器");
                var free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
                // The sum counts every spec, including files later found unchanged, plus a 64 MiB
                // margin: specs totalling 100 MiB need more than 164 MiB free.
                Need(free > specs.Sum(f => f.bytes) + 64L*1024*1024, "遊戲磁碟空間不足，請先釋放安裝空間。");
                // The work folder lives under the root, so the later File.Move calls stay on one
                // volume; the timestamp and GUID keep names unique between runs.
                var work = Path.Combine(root, WorkPrefix + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                try { File.SetAttributes(work, File.GetAttributes(work) | FileAttributes.Hidden); } catch {}
                // Only the launcher operation keeps its backup outside the work folder, under
                // _backup/ with the work folder's suffix after WorkPrefix; BackupRoot later checks
                // this exact shape.
                var journal = new InstallJournal {
                    root=root, operation=operation, startedUtc=DateTime.UtcNow.ToString("o"), state="PREPARING",
                    backupRelative=operation=="登入器" ? "_backup/" + Path.GetFileName(work).Substring(WorkPrefix.Length) : null,
                    files=new List<InstallEntry>()
                };
                var result = new InstallResult { root=root, backupDirectory=operation=="登入器" ? BackupRoot(root, work, journal) : work };
                // The journal is written before any file is touched, so a crash still leaves a
                // record that CheckNoPending blocks on and RecoverPendingAsync can roll back.
                var journalPath = Path.Combine(work, "journal.json"); SaveJson(journalPath, journal);
                try {
                    // 1. 在原位置驗證下載內容，並把正式檔案放進同磁碟暫存區。
                    foreach(var spec in specs) {
                        token.ThrowIfCancellationRequested();
                        var destination = SafePath(root, spec.path);
                        // && binds tighter than ||, so a file is skipped when it is preserved and
                        // exists, or when it already has the expected size and hash.
                        if(spec.preserveExisting && File.Exists(destination) || Matches(destination, spec.bytes, spec.sha256)) {
                            result.unchanged++; continue;
                        }
                        // A spec with no entry in sources throws KeyNotFoundException here, which
                        // the catch below turns into a rollback.
                        var source = sources[spec.path];
                        Need(Matches(source, spec.bytes, spec.sha256), operation=="登入器" ? LauncherVerificationMessage(spec.path) : "安裝來源校驗失敗。");
                        // The original size and hash let step 2 refuse to move a file that changed
                        // meanwhile, and let Rollback verify the backup before restoring it.
                        var entry = new InstallEntry { path=spec.path, bytes=spec.bytes, sha256=spec.sha256, hadOriginal=File.Exists(destination) };
                        if(entry.hadOriginal) {
                            entry.originalBytes = new FileInfo(destination).Length;
                            entry.originalSha256 = Sha256(destination);
                        }
                        // Saving before the copy means a half-written staged file is already
                        // covered by the journal.
                        journal.files.Add(entry); SaveJson(journalPath, journal);
                        var staged = SafePath(Path.Combine(work, "stage"), spec.path);
                        Directory.CreateDirectory(Path.GetDirectoryName(staged));
                        // FileMode.CreateNew fails if the staged path already exists, so two specs
                        // with the same path stop the install instead of overwriting each other.
                        using(var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using(var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            CopyLimited(input, output, spec.bytes, token); output.Flush(true);
                        }
                        // The staged copy is checked again after Flush(true), so step 2 only moves
                        // bytes already verified on disk.
                        Need(Matches(staged, spec.bytes, spec.sha256), operation=="登入器" ? LauncherVerificationMessage(spec.path) : "寫入暫存檔案校驗失敗。");
                    }
                    // 2. 舊檔只搬到備份資料夾；失敗時搬回原來的位置。
                    journal.state="INSTALLING"; SaveJson(journalPath, journal);
                    foreach(var entry in journal.files) {
                        token.ThrowIfCancellationRequested();
                        // 每搬一個檔案就重新確認遊戲仍然關閉。
                        AssertFolderIdle(root);
                        var destination = SafePath(root, entry.path);
                        var backup = SafePath(BackupRoot(root, work, journal), entry.path);
                        var staged = SafePath(Path.Combine(work, "stage"), entry.path);
                        if(entry.hadOriginal) {
                            // The original must still match what step 1 recorded; otherwise
                            // installing would back up a file the journal does not describe.
                            Need(Matches(destination, entry.originalBytes, entry.originalSha256), "原有檔案在安裝期間變更，已停止。");
                            Directory.CreateDirectory(Path.GetDirectoryName(backup));
                            // The original is only moved, never deleted, so Rollback can move it
                            // straight back.
                            File.Move(destination, backup);
                        } else Need(!File.Exists(destination) && !Directory.Exists(destination), "目的檔案已被其他程式建立，已停止。");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Move(staged, destination);
                        Need(Matches(destination, entry.bytes, entry.sha256), operation=="登入器" ? LauncherVerificationMessage(entry.path) : "安裝後校驗失敗。");
                        // Marking applied and saving after each move keeps the journal in step
                        // with the folder if the process dies mid-loop.
                        entry.applied=true; SaveJson(journalPath, journal);
                        result.installed++;
                        // Math.Max keeps the percent computation from dividing by zero when every
                        // file was unchanged: 3 of 4 files gives 75.
                        Say("安裝" + operation + "：" + entry.path, (int)(100.0 * result.installed / Math.Max(1, journal.files.Count)));
                    }
                    if(operation=="登入器") VerifyLauncherFiles(root, Current().launcher_v2, token);
                    // 最終再確認一次資料夾是閒置的。
                    AssertFolderIdle(root);
                    journal.state="COMPLETE"; SaveJson(journalPath, journal); return result;
                } catch(Exception error) {
                    try { Rollback(root, work, journal); }
                    catch(Exception rollbackError) { throw new IOException(error.Message + "\r\n安裝未完成，且有檔案無法安全自動還原。請保留資料夾：" + work, new AggregateException(error, rollbackError)); }
                    throw;
                }
            } finally { if(ownsLock) gameLock.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Any work folder whose journal is missing a final state, or cannot be read as one, blocks a
    /// new install; folders without a journal are ignored.
    /// </summary>
    void CheckNoPending(string root) {
        foreach(var dir in Directory.GetDirectories(root, WorkPrefix+"*")) {
            RejectLinks(dir);
            var file = Path.Combine(dir, "journal.json");
            if(!File.Exists(file)) continue;
            RejectLinks(file);
            var old = json.Deserialize<InstallJournal>(File.ReadAllText(file));
            Need(old != null && (old.state=="COMPLETE" || old.state=="ROLLED_BACK"), "發現未完成的安裝紀錄。請先使用復原功能，再重新安裝。");
        }
        CheckPatchPending(root);
    }
    /// <summary>
    /// Checks the other tool's work folders: each journal must be complete, never rolled back, for
    /// this root, and hold between 1 and 5000 entries.
    /// </summary>
    void CheckPatchPending(string root) {
        foreach(var dir in Directory.GetDirectories(root, ".dormerix-downgrade-work-*")) {
            RejectLinks(dir);
            var file = Path.Combine(dir, "journal.json");
            if(!File.Exists(file)) continue;
            RejectLinks(file);
            var old = json.Deserialize<PatchJournal>(File.ReadAllText(file));
            Need(old != null && Same(old.root, root) && old.complete && !old.rollbackStarted && old.entries != null && old.entries.Count > 0 && old.entries.Count <= 5000, "尚有未完成的升版補丁，請先用原補丁繼續或還原。");
            // HashValue is called on manifestHash before its first 16 characters are compared with
            // the folder name.
            HashValue(old.manifestHash);
            Need(Same(Path.GetFileName(dir), ".dormerix-downgrade-work-" + old.manifestHash.Substring(0,16)), "升版補丁完成紀錄與資料夾不符。");
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var item in old.entries) {
                ValidateRelative(item.path);
                // Paths are compared after turning backslashes into slashes and ignoring case, so
                // a/b and A\b count as duplicates; every entry must be applied or skipped.
                Need(seen.Add(item.path.Replace('\\','/')) && (item.applied || item.skipped), "升版補丁仍有未完成項目。");
            }
        }
    }

    /// <summary>
    /// Without backupRelative the backup sits in work/backup; otherwise the value must equal
    /// _backup/ plus the work folder's suffix, which stops an edited journal from pointing
    /// elsewhere.
    /// </summary>
    static string BackupRoot(string root, string work, InstallJournal journal) {
        if(string.IsNullOrEmpty(journal.backupRelative)) return Path.Combine(work, "backup");
        var expected = Path.GetFileName(work);
        Need(expected.StartsWith(WorkPrefix, StringComparison.Ordinal) && journal.operation=="登入器" && Same(journal.backupRelative, "_backup/" + expected.Substring(WorkPrefix.Length)), "備份路徑與安裝紀錄不符。");
        return SafePath(root, journal.backupRelative);
    }
    /// <summary>
    /// Restores entries last-first and checks each file against the journal hashes before moving
    /// it, stopping instead of overwriting anything unexpected.
    /// </summary>
    void Rollback(string root, string work, InstallJournal journal) {
        AssertFolderIdle(root);
        journal.state="ROLLING_BACK"; SaveJson(Path.Combine(work, "journal.json"), journal);
        foreach(var entry in journal.files.AsEnumerable().Reverse()) {
            AssertFolderIdle(root);
            var destination=SafePath(root, entry.path);
            var backup=SafePath(BackupRoot(root, work, journal), entry.path);
            // A backup exists only if step 2 moved the original, so the installed file, if
            // present, must be the new one; it is moved into work/discard rather than deleted.
            if(File.Exists(backup)) {
                Need(entry.hadOriginal && Matches(backup, entry.originalBytes, entry.originalSha256), "原始備份校驗失敗，未覆蓋目前檔案。");
                if(File.Exists(destination)) {
                    Need(Matches(destination, entry.bytes, entry.sha256), "安裝後檔案又被修改，未自動覆蓋。");
                    var discard=SafePath(Path.Combine(work,"discard"), entry.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(discard));
                    Need(!File.Exists(discard), "復原暫存已存在，請保留現場。");
                    File.Move(destination, discard);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Move(backup, destination);
            } else if(entry.hadOriginal) {
                Need(Matches(destination, entry.originalBytes, entry.originalSha256), "找不到可確認的原始檔案。");
            } else if(File.Exists(destination)) {
                Need(Matches(destination, entry.bytes, entry.sha256), "新增路徑已被其他檔案使用，未刪除。");
                var discard=SafePath(Path.Combine(work,"discard"), entry.path);
                Directory.CreateDirectory(Path.GetDirectoryName(discard));
                Need(!File.Exists(discard), "復原暫存已存在，請保留現場。");
                File.Move(destination, discard);
            }
            // Saving per entry makes reruns safe: after a backup is moved back it no longer
            // exists, so a second pass takes the hadOriginal branch and only re-verifies the
            // destination.
            entry.applied=false; SaveJson(Path.Combine(work,"journal.json"), journal);
        }
        journal.state="ROLLED_BACK"; SaveJson(Path.Combine(work,"journal.json"), journal);
    }
    /// <summary>
    /// Runs on a worker thread under the same mutex as Install and rolls back every work folder
    /// whose journal is not in a final state.
    /// </summary>
    public Task RecoverPendingAsync(string selectedRoot, CancellationToken token) { return Task.Run(delegate {
        var root=NormalizeRoot(selectedRoot); Current(); AssertFolderIdle(root); string hash;
        using(var sha=SHA256.Create()) hash=Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        using(var gameLock=new Mutex(false, @"Local\DormeRixDowngrade-" + hash)) {
            bool ownsLock=false;
            try {
                try { ownsLock=gameLock.WaitOne(0); } catch(AbandonedMutexException) { ownsLock=true; }
                Need(ownsLock, "另一個工具正在更新這個遊戲資料夾，請等待完成。");
                CheckPatchPending(root);
                // Journal entries are checked against the catalog's launcher files, the optional
                // lrpath files and the executable; for a repeated path the last spec wins.
                var lastFiles=catalog.launcher_v2.files.Concat(catalog.lrpath!=null ? catalog.lrpath.files : new List<FileSpec>()).Concat(new[]{new FileSpec{path="MapleStory.exe",bytes=catalog.executable.bytes,sha256=catalog.executable.sha256}});
                var current=lastFiles.GroupBy(f=>f.path,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.Last(),StringComparer.OrdinalIgnoreCase);
                foreach(var dir in Directory.GetDirectories(root, WorkPrefix+"*")) {
                    token.ThrowIfCancellationRequested(); RejectLinks(dir);
                    var file=Path.Combine(dir,"journal.json");
                    if(!File.Exists(file)) continue;
                    RejectLinks(file);
                    var old=json.Deserialize<InstallJournal>(File.ReadAllText(file));
                    Need(old!=null && Same(old.root,root) && old.files!=null, "復原紀錄不正確。");
                    // Journals in any other state, including ROLLING_BACK from an interrupted
                    // rollback, are rolled back again.
                    if(old.state=="COMPLETE" || old.state=="ROLLED_BACK") continue;
                    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach(var item in old.files) {
                        ValidateRelative(item.path); FileSpec spec;
                        // Each entry must be unique and match a catalog spec by size and hash, so
                        // a journal naming other files is rejected before Rollback touches
                        // anything.
                        Need(seen.Add(item.path) && current.TryGetValue(item.path,out spec) && item.bytes==spec.bytes && Same(item.sha256,spec.sha256), "復原紀錄與目前安裝檔不符。");
                        if(item.hadOriginal) { HashValue(item.originalSha256); Need(item.originalBytes>=0, "原始備份大小不正確。"); }
                    }
                    Rollback(root,dir,old);
                }
            } finally { if(ownsLock) gameLock.ReleaseMutex(); }
        }
    },token); }

    // 改檔案前一律先確認遊戲與登入器都已關閉。任何處理程序的影像路徑落在指定資料夾內，
    // 或讀不到路徑但名稱是遊戲或登入器，就中止。
    public static void DefaultAssertFolderIdle(string selectedRoot) {
        // The trailing separator stops a sibling folder such as Game2 from matching the root Game.
        var root=NormalizeRoot(selectedRoot)+Path.DirectorySeparatorChar;
        // The current process is skipped so the tool never blocks on itself.
        int self=Process.GetCurrentProcess().Id;
        foreach(var process in Process.GetProcesses()) using(process) {
            try {
                if(process.Id==self) continue; string image=null;
                IntPtr handle=OpenProcess(0x1000u,false,process.Id);
                // size goes in as the buffer capacity and comes back as the length written; a
                // failed open or query leaves image null.
                try { if(handle!=IntPtr.Zero) { var text=new StringBuilder(32768); int size=text.Capacity; if(QueryFullProcessImageName(handle,0,text,ref size)) image=text.ToString(); } }
                finally { if(handle!=IntPtr.Zero) CloseHandle(handle); }
                // A process is ignored when its image path is known and outside the root, or when
                // the path is unknown and its name is not in the listed set; any other case
                // throws.
                if((image==null || !image.StartsWith(root,StringComparison.OrdinalIgnoreCase)) && (image!=null || !new[]{"MapleStory","TMS Login","TMSLogin","LoginBate.vmp-300106","貓貓TMS登入器","HostShield"}.Any(n=>Same(n,process.ProcessName)))) continue;
                throw new IOException("請先關閉遊戲與登入器，再重新檢查："+process.ProcessName);
            } catch(InvalidOperationException) {} catch(Win32Exception) {}
        }
    }

    static readonly object logGate = new object();

    /// <summary>
    /// Carries the HTTP status and log file path alongside the message so the GUI can show both.
    /// </summary>
    public sealed class DownloadFailedException : IOException {
        public readonly int StatusCode;
        public readonly string LogPath;
        public DownloadFailedException(string message, int statusCode, string logPath, Exception inner) : base(message, inner) {
            StatusCode=statusCode; LogPath=logPath;
        }
    }
    /// <summary>
    /// RetryAfter is null when no server delay is known.
    /// </summary>
    sealed class HttpStatusFailure : Exception {
        public readonly int Status;
        public readonly TimeSpan? RetryAfter;
        public HttpStatusFailure(int status, TimeSpan? retryAfter) : base("HTTP " + status) { Status=status; RetryAfter=retryAfter; }
    }
    sealed class RangeNotSupported : Exception {
        public RangeNotSupported() : base("伺服器沒有依照指定範圍回傳") {}
    }
    sealed class StallException : IOException {
        public StallException(int seconds) : base("連線超過 " + seconds + " 秒沒有傳來資料") {}
    }

    /// <summary>
    /// Shared by concurrent download workers; every member access takes the lock.
    /// </summary>
    sealed class FailureBudget {
        readonly GuideCore core;
        int failuresSinceProgress;
        public Exception Last;
        public int LastStatus;
        readonly object gate = new object();
        DateTime lastProgressUtc = DateTime.UtcNow;
        public FailureBudget(GuideCore core) { this.core=core; }
        public void Progress() {
            lock(gate) { failuresSinceProgress=0; lastProgressUtc=DateTime.UtcNow; }
        }
        public bool Register(Exception ex, out int failures) {
            lock(gate) {
                Last=ex;
                var status = ex as HttpStatusFailure;
                if(status!=null) LastStatus=status.Status;
                failures = ++failuresSinceProgress;
                // Retrying continues while failures since last progress stay below the limit, or
                // until GiveUpSeconds have passed since progress. With limit 5 and 60 s, a fifth
                // failure at 30 s continues and one at 70 s stops.
                return failures < core.MaxFailuresWithoutProgress || !((DateTime.UtcNow - lastProgressUtc).TotalSeconds >= core.GiveUpSeconds);
            }
        }
    }

    /// <summary>
    /// Reports throttle to one every 300 ms; lastSayMs starts at -1000 so the first Add reports at
    /// once.
    /// </summary>
    sealed class ProgressMeter {
        readonly GuideCore core;
        readonly string name;
        readonly long total;
        long done, sessionStart;
        readonly Stopwatch watch = Stopwatch.StartNew();
        readonly object gate = new object();
        long lastSayMs = -1000;
        public ProgressMeter(GuideCore core, string name, long total, long already) {
            this.core=core; this.name=name; this.total=total; done=already; sessionStart=already;
        }
        public long Done { get { lock(gate) return done; } }
        public void Add(long n) {
            bool say;
            lock(gate) {
                done+=n;
                say = watch.ElapsedMilliseconds - lastSayMs >= 300;
                if(say) lastSayMs=watch.ElapsedMilliseconds;
            }
            if(say) Report(null);
        }
        public void Reset(long value) {
            lock(gate) { done=value; sessionStart=value; watch.Restart(); lastSayMs=-1000; }
        }
        public void Report(string prefix) {
            long current, start; double seconds;
            lock(gate) { current=done; start=sessionStart; seconds=watch.Elapsed.TotalSeconds; }
            // Downloads fill only 0–95 percent of the bar, leaving the rest for later steps.
            int percent = total>0 ? (int)(95.0*current/total) : 0;
            var text = new StringBuilder(prefix ?? "下載" + (name.Length<=20 ? " " + name : "中") + "：");
            text.Append(Mb(current)).Append(" / ").Append(Mb(total)).Append(" MB");
            if(prefix==null && seconds>=2 && current>start) {
                // Speed counts bytes since the session start, so resumed bytes do not inflate it:
                // 50 MiB in 10 s is 5.0 MB/s, and 300 MiB left at that rate shows 1 minute 0
                // seconds.
                double rate = (current-start)/seconds;
                text.Append(" · ").Append((rate/1048576.0).ToString("0.0")).Append(" MB/s");
                double left = (total-current)/Math.Max(1.0, rate);
                if(left>=1) text.Append(" · 剩約 ").Append(left>=3600 ? (int)(left/3600) + " 小時 " + (int)(left%3600/60) + " 分"
                    : left>=60 ? (int)(left/60) + " 分 " + (int)(left%60) + " 秒" : (int)left + " 秒");
            }
            core.Say(text.ToString(), percent);
        }
    }

    /// <summary>
    /// Splits an artifact into fixed-size chunks that workers claim with Take; done and taken share
    /// one lock.
    /// </summary>
    sealed class SegmentJob {
        public Artifact artifact;
        public string part;
        public string meta;
        public PartialDownload state;
        public int chunk;
        public bool[] done;
        public bool[] taken;
        public CancellationTokenSource cancel;
        public Exception fatal;
        public readonly object gate = new object();
        public int Count { get { return done.Length; } }
        public long ChunkStart(int i) { return (long)i * chunk; }
        /// <summary>
        /// The last chunk is clipped to the artifact size: 10 bytes with chunk 4 gives 0–3, 4–7 and
        /// 8–9, so DoneBytes sums 4, 4 and 2.
        /// </summary>
        public long ChunkEnd(int i) { return Math.Min(artifact.bytes, (long)(i+1) * chunk) - 1; }
        public int Take() {
            lock(gate) {
                // A claimed chunk is never handed out again here; -1 means nothing unclaimed is
                // left.
                for(int i=0; i<done.Length; i++) if(!done[i] && !taken[i]) { taken[i]=true; return i; }
                return -1;
            }
        }
        public bool AllDone { get { lock(gate) return done.All(d => d); } }
        public long DoneBytes {
            get {
                lock(gate) {
                    long sum=0;
                    for(int i=0; i<done.Length; i++) if(done[i]) sum += ChunkEnd(i) - ChunkStart(i) + 1;
                    return sum;
                }
            }
        }
        public string Map() { lock(gate) return new string(done.Select(d => d ? '1' : '0').ToArray()); }
    }

    /// <summary>
    /// Follows up to six redirects by hand so each hop is passed to ValidateUrl, and returns once
    /// headers arrive; the caller owns the response.
    /// </summary>
    async Task<HttpResponseMessage> OpenResponseAsync(string url, long offset, string etag, CancellationToken token) {
        var target = ValidateUrl(url);
        for(int hop=0; hop<6; hop++) {
            var request = new HttpRequestMessage(HttpMethod.Get, target);
            request.Headers.UserAgent.ParseAdd("LanveTix/1.0");
            if(offset>0) {
                request.Headers.Range = new RangeHeaderValue(offset, null);
                // If-Range makes the server send the whole file instead of the range when the ETag
                // no longer matches.
                request.Headers.IfRange = new RangeConditionHeaderValue(EntityTagHeaderValue.Parse(etag));
            }
            HttpResponseMessage response;
            try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false); }
            catch { request.Dispose(); throw; }
            // The URI the response reports is validated too, covering any redirect the handler
            // followed on its own.
            if(response.RequestMessage != null) ValidateUrl(response.RequestMessage.RequestUri.AbsoluteUri);
            if(new[]{301,302,303,307,308}.Contains((int)response.StatusCode)) {
                var location = response.Headers.Location;
                response.Dispose(); request.Dispose();
                Need(location != null, "下載重新導向缺少網址。");
                // A relative Location is resolved against the current target before validation.
                target = ValidateUrl(new Uri(target, location).AbsoluteUri);
            } else { request.Dispose(); return response; }
        }
        throw new IOException("下載重新導向次數過多。");
    }
}
}
