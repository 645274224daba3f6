/*
 * End-to-end tests for each job the guide runs, each against a TestRelease that supplies a
 * catalog, game folders and a scripted server that records its requests. Most tests load the
 * catalog through LoadedCore, call one GuideCore operation, then check both the returned result
 * and the files left on disk, including backups and journal state. Failure paths are driven by
 * server overrides, bodies cut off at a byte offset, or an AssertFolderIdle hook that throws on
 * chosen calls. The last test hands LauncherProcessGuard a fake process adapter to check which
 * launcher it lists and how closing proceeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using LanveTix;
using VersionUpgrade;
using Xunit;

/// <summary>One test a job, through GuideCore and LauncherProcessGuard as the window uses them.</summary>
public class JobTests
{
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// These are the executable bytes the tests expect in a game folder before any repair; backups
    /// and rollbacks are compared against them.
    /// </summary>
    static readonly byte[] OldExecutable = TestRelease.Bytes("old exe", 700);

    static string JournalState(string folder)
    {
        // Reads the state field from journal.json in a backup folder. The tests expect COMPLETE
        // after a finished install and ROLLED_BACK after recovery.
        return (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "journal.json")))["state"];
    }

    [Fact]
    public async Task LoadCatalogRetriesAServerErrorAndKeepsTheLastValidCatalog()
    {
        using (var release = new TestRelease())
        using (var core = release.Core())
        {
            int calls = 0;
            // Only the first request gets a 503. Returning null for later requests lets the server
            // answer normally, so a count of two shows exactly one retry.
            release.Server.Override = request => ++calls == 1 ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null;
            ReleaseCatalog loaded = await core.LoadCatalogAsync(None);
            Assert.Equal(2, calls);
            Assert.Same(loaded, core.Catalog);
            Assert.Equal("2.0", core.Catalog.currentVersion);

            // Removing one launcher file makes the served catalog fail to load. The failed load
            // must throw and leave the earlier catalog object in place.
            release.Catalog.launcher_v2.files.RemoveAt(2);
            release.Serve(release.Catalog);
            await Assert.ThrowsAsync<InvalidDataException>(() => core.LoadCatalogAsync(None));
            Assert.Same(loaded, core.Catalog);
        }
    }

    [Fact]
    public async Task InspectIdentifiesTheVersionAndReportsWhatIsWrong()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            Inspection old = await core.InspectAsync(release.Game("old", "1.0"), None);
            Assert.Equal("1.0", old.version);
            Assert.False(old.incomplete || old.IsCurrentMajor);
            Assert.Same(core.Catalog.patches[0], old.patch);

            string missing = release.Game("遊戲/missing", "2.0");
            // Deleting seven data files checks that five warnings name a file each and one closing
            // line sums up the remaining 2.
            foreach (char name in "ABCDEFG") File.Delete(Path.Combine(missing, "Data", name + ".wz"));
            Inspection incomplete = await core.InspectAsync(missing, None);
            Assert.True(incomplete.incomplete);
            Assert.Equal(new[] { "資料檔缺少或大小不符：Data/A.wz", "資料檔缺少或大小不符：Data/B.wz", "資料檔缺少或大小不符：Data/C.wz",
                "資料檔缺少或大小不符：Data/D.wz", "資料檔缺少或大小不符：Data/E.wz", "另有 2 個資料檔需要確認。" }, incomplete.warnings);
            // The non-ASCII segment of the folder path is reported on its own, separate from the
            // warnings.
            Assert.Equal(new[] { "遊戲" }, incomplete.nonAsciiFolders);

            string ready = release.ReadyGame("ready");
            // A copy-suffixed duplicate of a library must show up in duplicateNames, while the
            // folder still counts as current and needs no patch.
            File.WriteAllBytes(Path.Combine(ready, "XCGUI (1).dll"), new byte[1]);
            Inspection current = await core.InspectAsync(ready, None);
            Assert.True(current.IsCurrentMajor && current.executableMatches && current.launcherMatches);
            Assert.Null(current.patch);
            Assert.Equal(new[] { "XCGUI (1).dll" }, current.duplicateNames);
        }
    }

    [Fact]
    public async Task ApplyPatchDownloadsAndExtractsThePatch()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            PreparedPatch prepared = await core.ApplyPatchAsync(release.Game("old", "1.0"), None);
            Assert.Equal(Path.Combine(prepared.directory, "Patch.exe"), prepared.executablePath);
            Assert.True(File.Exists(prepared.executablePath));
            // The extracted data file must match the 2.0 release content byte for byte.
            Assert.Equal(TestRelease.Data("2.0")["Data/Base.wz"], File.ReadAllBytes(Path.Combine(prepared.directory, "Data", "Base.wz")));
        }
    }

    [Fact]
    public async Task RepairExecutableInstallsItAndBacksUpTheOriginal()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            string game = release.Game("game", "2.0");
            InstallResult result = await core.RepairExecutableAsync(game, None);
            Assert.Equal(1, result.installed);
            Assert.Equal(release.Executable, File.ReadAllBytes(Path.Combine(game, "MapleStory.exe")));
            // The original executable is expected under a backup subfolder of the returned
            // directory, which also holds the journal.
            Assert.Equal(OldExecutable, File.ReadAllBytes(Path.Combine(result.backupDirectory, "backup", "MapleStory.exe")));
            Assert.Equal("COMPLETE", JournalState(result.backupDirectory));
        }
    }

    [Fact]
    public async Task InstallLauncherBacksUpOldFilesAndSkipsFilesThatMatch()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            // Every launcher file starts out as the same three placeholder bytes, so all three
            // differ from the release and must be replaced and backed up.
            var files = TestRelease.LauncherNames.Select(n => new KeyValuePair<string, byte[]>(n, new byte[] { 1, 2, 3 }))
                .Concat(new[] { new KeyValuePair<string, byte[]>("MapleStory.exe", release.Executable) }).ToArray();
            string game = release.Game("game", "2.0", files);
            InstallResult result = await core.InstallLauncherAsync(game, None);
            Assert.Equal(3, result.installed);
            Assert.StartsWith(Path.Combine(game, "_backup") + Path.DirectorySeparatorChar, result.backupDirectory);
            foreach (string name in TestRelease.LauncherNames)
            {
                Assert.Equal(release.Launcher[name], File.ReadAllBytes(Path.Combine(game, name)));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(result.backupDirectory, name)));
            }

            // With the download cache gone, any download would reach the server.
            Directory.Delete(Path.Combine(release.Dir, "cache", core.Catalog.launcher_v2.sha256), true);
            // The request count is recorded here so the second run can prove that matching files
            // are skipped without any download.
            int requests = release.Server.Requests.Count;
            InstallResult again = await core.InstallLauncherAsync(game, None);
            // All three files now match, so nothing is installed and all three count as unchanged.
            Assert.Equal(0, again.installed);
            Assert.Equal(3, again.unchanged);
            Assert.Equal(requests, release.Server.Requests.Count);
        }
    }

    [Fact]
    public async Task InstallLrpathPutsItBesideDataAndRefusesANonAsciiPath()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            string game = release.ReadyGame("ready");
            await core.InstallLrpathAsync(game, None);
            foreach (FileSpec file in core.Catalog.lrpath.files)
                Assert.Equal(file.sha256, GuideCore.Sha256(Path.Combine(game, file.path)));

            string blocked = release.ReadyGame("遊戲/ready");
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => core.InstallLrpathAsync(blocked, None));
            Assert.Contains("非英文字元", error.Message);
            // The refusal comes before anything is written, so no LRpath folder is created.
            Assert.False(Directory.Exists(Path.Combine(blocked, "LRpath")));
        }
    }

    [Fact]
    public async Task ConfirmReadyPassesAReadyFolderAndRefusesAChangedLauncherFile()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            string game = release.ReadyGame("ready");
            Inspection ready = await core.ConfirmReadyAsync(game, None);
            // For a ready folder, the result carries the path of the launcher inside the game
            // folder.
            Assert.Equal(Path.Combine(game, "貓貓TMS登入器.exe"), ready.launcherPath);

            // Appending a single character to one launcher file is enough for the check to refuse
            // and name that file in its message.
            File.AppendAllText(Path.Combine(game, "HostShield.exe"), "x");
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => core.ConfirmReadyAsync(game, None));
            Assert.Contains("HostShield.exe", error.Message);
        }
    }

    [Fact]
    public async Task RecoverRollsBackAnUnfinishedInstallThatBlocksTheNextOne()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        {
            string game = release.Game("game", "2.0"), exe = Path.Combine(game, "MapleStory.exe");
            // The last idle check of the install fails, and so does the one its rollback starts with.
            int checks = 0;
            // The counter runs across both the install and its rollback, so calls 3 and 4 are the
            // failing pair described above; every other call passes.
            core.AssertFolderIdle = root => { checks++; if (checks == 3 || checks == 4) throw new IOException("遊戲正在執行"); };
            await Assert.ThrowsAsync<IOException>(() => core.RepairExecutableAsync(game, None));
            Assert.Equal(release.Executable, File.ReadAllBytes(exe));
            // Because the rollback failed too, the unfinished record blocks the next repair
            // instead of letting it install over the first one.
            var blocked = await Assert.ThrowsAsync<InvalidDataException>(() => core.RepairExecutableAsync(game, None));
            Assert.Contains("未完成的安裝紀錄", blocked.Message);

            // With the hook past its failing counts, recovery restores the original bytes and
            // marks the single journal folder ROLLED_BACK.
            await core.RecoverPendingAsync(game, None);
            Assert.Equal(OldExecutable, File.ReadAllBytes(exe));
            Assert.Equal("ROLLED_BACK", JournalState(Directory.GetDirectories(game, ".lanvetix-*").Single()));
        }
    }

    [Fact]
    public async Task AStoppedDownloadKeepsItsResumeDataAndTheNextOneResumes()
    {
        using (var release = new TestRelease())
        using (var core = await release.LoadedCore())
        using (var stop = new CancellationTokenSource())
        {
            // The server breaks off the body at byte 20000 and then cancels the token, so the
            // first download ends as cancelled rather than as a failure.
            release.Server.CutAt = 20000;
            release.Server.AfterCut = stop.Cancel;
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => core.DownloadAsync(core.Catalog.executable, stop.Token));

            string path = await core.DownloadAsync(core.Catalog.executable, None);
            Assert.Equal(release.Executable, File.ReadAllBytes(path));
            // The resumed request asks for the range from byte 20000 onward, proving the partial
            // data was kept and not fetched again.
            Assert.Equal(core.Catalog.executable.url + " 20000-", release.Server.Requests.Last());
        }
    }

    /// <summary>
    /// One object acts as both adapter and lease, so Open always returns itself and the flags set
    /// on it record what the guard did.
    /// </summary>
    sealed class FakeProcesses : ILauncherProcessAdapter, ILauncherProcessLease
    {
        public List<LauncherProcessSnapshot> Running = new List<LauncherProcessSnapshot>();
        public LauncherProcessSnapshot Identity;
        public bool Exited, ExitsOnClose, CloseRequested, Terminated;
        public List<LauncherProcessSnapshot> Enumerate() { return Running; }
        public ILauncherProcessLease Open(int pid, bool allowTermination) { return this; }
        public LauncherProcessSnapshot ReadIdentity() { return Identity; }
        public bool HasExited { get { return Exited; } }
        /// <summary>
        /// A close request only ends the process when ExitsOnClose is set; otherwise WaitForExit
        /// keeps returning false.
        /// </summary>
        public bool RequestClose() { CloseRequested = true; Exited = ExitsOnClose; return true; }
        public bool WaitForExit(int milliseconds) { return Exited; }
        public void Terminate() { Terminated = Exited = true; }
        public void Dispose() { }
    }

    [Fact]
    public void ALauncherInTheFolderIsListedAndClosedOnlyWhileItsIdentityHolds()
    {
        using (var release = new TestRelease())
        {
            string root = Directory.CreateDirectory(Path.Combine(release.Dir, "game")).FullName;
            var inside = new LauncherProcessSnapshot(424242, Path.Combine(root, "貓貓TMS登入器.exe"), 99, "", "貓貓TMS登入器", false);
            var outside = new LauncherProcessSnapshot(434343, Path.Combine(release.Dir, "other", "貓貓TMS登入器.exe"), 99, "", "貓貓TMS登入器", false);
            // Only the snapshot whose image path lies under the game folder is returned; the same
            // launcher name in another folder is ignored.
            LauncherProcessSnapshot found = Assert.Single(LauncherProcessGuard.Scan(root, new FakeProcesses { Running = { outside, inside } }));
            Assert.Equal(424242, found.Pid);
            Assert.True(found.CanClose);

            var polite = new FakeProcesses { Identity = found, ExitsOnClose = true };
            // A process that exits when asked gives Exited, and no termination happens.
            Assert.Equal(LauncherCloseResult.Exited, LauncherProcessGuard.CloseConfirmed(root, found, false, CancellationToken.None, polite));
            Assert.True(polite.CloseRequested && !polite.Terminated);

            var stubborn = new FakeProcesses { Identity = found };
            // Without the boolean set, a process that ignores the close request is left running,
            // and the result asks for consent to force it.
            Assert.Equal(LauncherCloseResult.NeedsForceConsent, LauncherProcessGuard.CloseConfirmed(root, found, false, CancellationToken.None, stubborn));
            Assert.False(stubborn.Terminated);

            // This snapshot has the same pid but different later values, so the held identity no
            // longer matches. Even with the boolean now true, the guard throws before requesting a
            // close or terminating.
            var reused = new FakeProcesses { Identity = new LauncherProcessSnapshot(424242, found.ImagePath, 100, "", found.Name, true) };
            Assert.Throws<IOException>(() => LauncherProcessGuard.CloseConfirmed(root, found, true, CancellationToken.None, reused));
            Assert.False(reused.CloseRequested || reused.Terminated);
        }
    }
}
