/*
 * Narrower tests of the rules the jobs rely on: segmented and resumed downloads, stalled
 * connections, bad resume ranges, HTTP refusals, hash checks, archive contents, allowed URLs and
 * relative paths, rollback and recovery, and finding the game folder. They use the same
 * TestRelease server and GuideCore as the job tests. Core settings such as SegmentThreshold,
 * ChunkBytes and StallSeconds are tuned so each branch is reached with small files. Failure tests
 * also check cleanup, usually that no partial download files remain in the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LanveTix;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    static readonly CancellationToken None = CancellationToken.None;

    static string[] PartFiles(TestRelease release)
    {
        // Lists leftover partial-download files anywhere under the cache folder; the tests expect
        // none after a download finishes or fails.
        return Directory.GetFiles(Path.Combine(release.Dir, "cache"), "*.part*", SearchOption.AllDirectories);
    }

    [Fact]
    public async Task ALargeFileIsFetchedInSegments()
    {
        using (var release = new TestRelease(100000))
        using (var core = await release.LoadedCore())
        {
            // A threshold of 1 forces segmenting. With 30000-byte chunks, 100000 bytes split into
            // ranges 0-29999 through 90000-99999, and the last range is short.
            core.SegmentThreshold = 1; core.ChunkBytes = 30000;
            string path = await core.DownloadAsync(core.Catalog.executable, None);
            Assert.Equal(release.Executable, File.ReadAllBytes(path));
            string url = core.Catalog.executable.url;
            Assert.Contains(url + " 0-29999", release.Server.Requests);
            Assert.Contains(url + " 90000-99999", release.Server.Requests);
            Assert.Empty(PartFiles(release));
        }
    }

    sealed class SilentStream : MemoryStream
    {
        /// <summary>
        /// The returned task never completes, so a read hangs until the stall timeout drops the
        /// connection.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) { return new TaskCompletionSource<int>().Task; }
    }

    [Fact]
    public async Task AConnectionThatStopsSendingIsDroppedAndRetried()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            core.StallSeconds = 1;
            int calls = 0;
            // Only the first call gets the silent body, which still declares the full length. The
            // retry reaches the real file, so a count of two shows one drop and one retry.
            release.Server.Override = request => ++calls > 1 ? null : new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(new SilentStream()) { Headers = { ContentLength = core.Catalog.executable.bytes } }
            };
            string path = await core.DownloadAsync(core.Catalog.executable, None);
            Assert.Equal(release.Executable, File.ReadAllBytes(path));
            Assert.Equal(2, calls);
        }
    }

    [Fact]
    public async Task AResumeAnsweredWithTheWrongRangeIsClearedAndReported()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            // The first body breaks off, so the retry asks for the rest; the answer starts at 0.
            release.Server.CutAt = 20000;
            // Only requests that carry a Range header get the wrong answer: a 206 whose
            // Content-Range starts at 0, although the retry asked to start at 20000.
            release.Server.Override = request => request.Headers.Range == null ? null : new HttpResponseMessage(HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(new byte[30000]) { Headers = { ContentRange = new ContentRangeHeaderValue(0, 29999, 50000) } }
            };
            var error = await Assert.ThrowsAsync<GuideCore.DownloadFailedException>(() => core.DownloadAsync(core.Catalog.executable, None));
            Assert.Contains("續傳範圍不正確", error.Message);
            // The wrong range also clears the partial data, so no part files remain.
            Assert.Empty(PartFiles(release));
        }
    }

    [Fact]
    public async Task RefusedAndMissingDownloadsSayWhyAndNameTheLog()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            // Each refused status must give its own message prefix, end with the log path, and be
            // recorded as a status line in that log.
            var expected = new Dictionary<int, string> { { 403, "下載被載點拒絕（HTTP 403）" }, { 404, "官網上的檔案已經更新（HTTP 404）" } };
            foreach (var status in expected)
            {
                release.Server.Override = request => new HttpResponseMessage((HttpStatusCode)status.Key);
                var error = await Assert.ThrowsAsync<GuideCore.DownloadFailedException>(() => core.DownloadAsync(core.Catalog.executable, None));
                Assert.StartsWith(status.Value, error.Message);
                Assert.EndsWith(core.LastLogPath, error.Message);
                Assert.Equal(status.Key, error.StatusCode);
                Assert.Contains("狀態 " + status.Key, File.ReadAllText(error.LogPath));
            }
        }
    }

    [Fact]
    public async Task AFinalHashMismatchClearsTheDownload()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            // Serving different bytes under the executable's URL makes the final hash check fail.
            release.Server.Files[core.Catalog.executable.url] = TestRelease.Bytes("tampered", 50000);
            var error = await Assert.ThrowsAsync<GuideCore.DownloadFailedException>(() => core.DownloadAsync(core.Catalog.executable, None));
            Assert.Contains("校驗不符", error.Message);
            Assert.Empty(PartFiles(release));
        }
    }

    static KeyValuePair<string, byte[]> Entry(string name, int size) { return new KeyValuePair<string, byte[]>(name, TestRelease.Bytes(name, size)); }

    /// <summary>
    /// Writes a zip of the given entries and describes it with an artifact whose size and hash
    /// match the zip. The artifact's file list comes from the listed entries, so only a mismatch
    /// between listed and zipped entries can fail. Returns the message of the extraction error.
    /// </summary>
    static async Task<string> ExtractError(TestRelease release, GuideCore core, KeyValuePair<string, byte[]>[] listed, params KeyValuePair<string, byte[]>[] zipped)
    {
        byte[] zip = TestRelease.Zip(zipped);
        string path = Path.Combine(release.Dir, Guid.NewGuid().ToString("N") + ".zip");
        File.WriteAllBytes(path, zip);
        var artifact = new ArchiveArtifact
        {
            url = "https://download.game-portal.example/x.zip", bytes = zip.Length, sha256 = TestRelease.Hash(zip), fileName = "x.zip",
            entryPoint = "a.exe", files = listed.Select(f => TestRelease.Spec(f.Key, f.Value)).ToList()
        };
        return (await Assert.ThrowsAsync<InvalidDataException>(() => core.ExtractArchiveAsync(artifact, path, None))).Message;
    }

    [Fact]
    public async Task AnArchiveMustHoldExactlyTheListedFiles()
    {
        using (var release = new TestRelease())
        using (var core = release.Core())
        {
            KeyValuePair<string, byte[]> a = Entry("a.exe", 100), b = Entry("b.dat", 50);
            // An extra entry, a duplicated entry, a wrong size and a missing listed file each lead
            // to their own message.
            Assert.Equal("壓縮檔包含未核准或重複檔案。", await ExtractError(release, core, new[] { a }, a, b));
            Assert.Equal("壓縮檔包含未核准或重複檔案。", await ExtractError(release, core, new[] { a }, a, a));
            Assert.Equal("壓縮檔內容大小不符。", await ExtractError(release, core, new[] { a }, Entry("a.exe", 101)));
            Assert.Equal("壓縮檔缺少必要檔案。", await ExtractError(release, core, new[] { a, b }, a));
        }
    }

    [Fact]
    public void OnlyApprovedAddressesAndSafeRelativePathsPass()
    {
        GuideCore.ValidateUrl("https://download.game-portal.example/a.zip");
        // Another host, a different subdomain, an explicit port and plain http are all rejected.
        foreach (string url in new[] { "https://evil.example/a.zip", "https://cdn.game-portal.example/a.zip", "https://game-portal.example:8443/a.zip", "http://game-portal.example/a.zip" })
            Assert.Throws<InvalidDataException>(() => GuideCore.ValidateUrl(url));

        GuideCore.ValidateRelative("Data/Base.wz");
        // Rejected paths: one that climbs out of the root, Windows reserved device names with or
        // without an extension, a trailing dot, and a path into the tool's own journal folders.
        foreach (string path in new[] { "Data/../../x", "con.txt", "Data/COM1.wz", "Data.", ".lanvetix-1/journal.json" })
            Assert.Throws<InvalidDataException>(() => GuideCore.ValidateRelative(path));

        string root = Path.Combine(Path.GetTempPath(), "Game");
        Assert.Equal(Path.Combine(root, "Data", "Base.wz"), GuideCore.SafePath(root, "Data/Base.wz"));
        // A relative path that lands in a sibling folder, whose name merely starts with the root's
        // name, is still refused.
        Assert.Throws<InvalidDataException>(() => GuideCore.SafePath(root, "../Game2/x"));
    }

    [Fact]
    public async Task AFailedInstallRollsBackAndAnUnfinishedPatchBlocksRecovery()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            string game = release.Game("game", "2.0");
            int checks = 0;
            // Only the third idle check throws, so the install fails but its rollback succeeds; in
            // the job test the rollback fails as well.
            core.AssertFolderIdle = root => { if (++checks == 3) throw new IOException("登入器已開啟"); };
            var error = await Assert.ThrowsAsync<IOException>(() => core.RepairExecutableAsync(game, None));
            Assert.Equal("登入器已開啟", error.Message);
            Assert.Equal(TestRelease.Bytes("old exe", 700), File.ReadAllBytes(Path.Combine(game, "MapleStory.exe")));
            Assert.Contains("\"ROLLED_BACK\"", File.ReadAllText(Path.Combine(Directory.GetDirectories(game, ".lanvetix-*").Single(), "journal.json")));

            // A hand-written, incomplete patch journal in a work folder makes recovery throw
            // instead of proceeding.
            string patchWork = Directory.CreateDirectory(Path.Combine(game, ".dormerix-downgrade-work-0123456789abcdef")).FullName;
            File.WriteAllText(Path.Combine(patchWork, "journal.json"), "{\"root\":\"" + game + "\",\"complete\":false,\"entries\":[{\"path\":\"Data/Base.wz\"}]}");
            var blocked = await Assert.ThrowsAsync<InvalidDataException>(() => core.RecoverPendingAsync(game, None));
            Assert.Contains("未完成的升版補丁", blocked.Message);
        }
    }

    [Fact]
    public void AnOuterFolderResolvesToItsOnlyGameFolder()
    {
        using (var release = new TestRelease())
        {
            // The outer folder holds exactly one game folder, so resolving it steps down into that
            // folder and reports the adjustment.
            string outer = Path.Combine(release.Dir, "outer"), inner = release.Game("outer/MapleStory", "2.0");
            bool adjusted;
            Assert.Equal(inner, GuideCore.ResolveGameFolder(outer, out adjusted));
            Assert.True(adjusted);
            // A path inside the game folder, such as its Data subfolder, resolves back to the game
            // folder.
            Assert.Equal(inner, GuideCore.FindEnclosingGameFolder(Path.Combine(inner, "Data")));

            // Once a second game folder is present there is no single choice, so the outer folder
            // comes back unchanged and unadjusted.
            release.Game("outer/Second", "2.0");
            Assert.Equal(outer, GuideCore.ResolveGameFolder(outer, out adjusted));
            Assert.False(adjusted);
        }
    }
}
