/*
 * Guides a player through preparing an unpacked game folder in four steps: data version, main
 * executable, launcher, and an optional locale tool for systems whose non-Unicode code page needs
 * it. Checks, installs, patching and recovery run inside Perform, which sets busy, creates the
 * shared CancellationTokenSource, disables the buttons and turns exceptions into a status line or
 * notice. Check reloads the release catalog, inspects the folder through GuideCore and stores the
 * result in inspection, which RenderInspection turns into step rows, headline, status and the
 * primary button text. Folders arrive from startup defaults, the browse dialog or drag-and-drop,
 * and all of them go through UseFolder. Before files change, EnsureIdle or EnsureLauncherIdle
 * loops until no process blocks the folder or the user backs out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VersionUpgrade;

namespace LanveTix
{
    /// <summary>
    /// Single window that owns all guide state; the base class receives the title and the client
    /// height.
    /// </summary>
    public sealed class GuideForm : GuideWindow {
        /// <summary>
        /// Opened by the website link, by Primary when no upgrade patch exists, and by ShowReasons.
        /// </summary>
        private const string SiteUrl = "https://game-site.example/guide.php";
        /// <summary>
        /// Restored under the folder box whenever UseFolder has neither a correction nor a caller
        /// hint to show.
        /// </summary>
        private const string DefaultHint = "小提示：也可以直接把遊戲資料夾拖進這個視窗。";
        /// <summary>
        /// Owns the catalog, inspection and download work; disposed with the form in Dispose.
        /// </summary>
        private readonly GuideCore core;
        private readonly Label headline, online, folderHint, status, percent;
        private readonly TextBox folder;
        private readonly PatcherButton choose, primary, recheck;
        private readonly StepRow step1, step2, step3, step4;
        private readonly CyanProgress progress;
        private readonly LinkLabel stop, openFolder, recover;
        /// <summary>
        /// When false, Shown does nothing, so no catalog is loaded until the user triggers a check.
        /// </summary>
        private readonly bool connectOnShown;
        private readonly string settingsFile, initialFolder;
        /// <summary>
        /// Non-null only while Perform runs; every method that reads cancellation.Token must
        /// therefore run inside Perform.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Null until a folder has been checked, and reset to null by Check when the folder no
        /// longer exists.
        /// </summary>
        private Inspection inspection;
        /// <summary>
        /// busy blocks re-entry into Perform, choosing and dropping; patchRunning only changes the
        /// closing message; lrSkipped records that the user declined the locale tool and is cleared
        /// by UseFolder for each new folder.
        /// </summary>
        private bool busy, patchRunning, lrSkipped;
        /// <summary>
        /// Decides through NeedsLocaleEmulator whether step 4 applies, and supplies the system name
        /// shown in messages.
        /// </summary>
        private int codePage = GuideCore.SystemAnsiCodePage();

        public GuideForm(bool connect = true) : this(connect, null) { }

        /// <summary>
        /// Builds the settings and cache paths first, then the controls, then the event wiring,
        /// because handlers and RenderIdle read the controls created here.
        /// </summary>
        public GuideForm(bool connect, string startFolder)
            : base("貓貓谷 遊戲準備助手", 736) {
            connectOnShown = connect;
            initialFolder = startFolder;
            // The saved last folder and the download cache share one folder under the user's local
            // application data.
            string dataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DormeRix", "PlayerGuide");
            settingsFile = System.IO.Path.Combine(dataFolder, "last-folder.txt");
            core = new GuideCore("https://game-portal.example/client-release.json",
                System.IO.Path.Combine(dataFolder, "cache"));
            // Lets the core ask the process guard whether the folder is free before it touches
            // files.
            core.AssertFolderIdle = VersionUpgrade.LauncherProcessGuard.AssertNoBlockers;
            // Progress may be reported off the UI thread, so updates are marshalled with
            // BeginInvoke and dropped before the handle exists or after disposal;
            // InvalidOperationException covers the handle going away between the check and the
            // call.
            core.Progress = (text, value) => {
                if (IsHandleCreated && !IsDisposed) { try { BeginInvoke((Action)(() => {
                    if (!IsDisposed) {
                        status.Text = text;
                        // Clamps the reported value so the bar never receives an out-of-range
                        // value, for example 130 shows as 100% and -5 as 0%.
                        int percentValue = Math.Max(0, Math.Min(100, value));
                        progress.Value = percentValue;
                        percent.Text = percentValue + "%";
                    }
                })); } catch (InvalidOperationException) { } } };

            headline = LabelAt("選好資料夾，剩下交給我們", 34, 234, 380, 32, 15F, Palette.Accent, true);
            online = LabelAt("正在取得官網版本…", 400, 241, 192, 22, 9F, Palette.Muted, false);
            online.TextAlign = ContentAlignment.MiddleRight;
            // The panel paints its own one-pixel border; drawing at Width-1 and Height-1 keeps the
            // right and bottom edges inside the client area.
            Panel box = new Panel { Location = new Point(34, 275), Size = new Size(420, 32), BackColor = Color.FromArgb(24, 25, 27) };
            box.Paint += (sender, e) => {
                using (Pen border = new Pen(Palette.RowBorder)) { e.Graphics.DrawRectangle(border, 0, 0, box.Width - 1, box.Height - 1); }
            };
            // The text box doubles as the selected-path store: other methods read folder.Text back
            // and test it with Directory.Exists.
            folder = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = box.BackColor, ForeColor = Palette.Text, Location = new Point(10, 7), Size = new Size(400, 20), Text = "尚未選擇遊戲資料夾", TabStop = false, Font = new Font("Microsoft JhengHei UI", 10F) };
            box.Controls.Add(folder);
            Controls.Add(box);
            choose = ButtonAt("選擇資料夾", 464, 275, 128, 32, false);
            choose.Click += async (sender, e) => await ChooseFolder();
            folderHint = LabelAt(DefaultHint, 34, 309, 558, 20, 9F, Palette.Muted, false);
            // Rows start at y 334 and are spaced 64 pixels apart, each 58 pixels tall.
            step1 = Step("1", "遊戲資料版本", 334);
            step2 = Step("2", "主程式 MapleStory.exe", 398);
            step3 = Step("3", "登入器", 462);
            step4 = Step("4", "轉區工具 LRpath", 526);
            status = LabelAt("先選擇解壓縮後的遊戲資料夾，不是 ZIP 壓縮檔。", 34, 598, 558, 22, 9.5F, Palette.SubText, false);
            progress = new CyanProgress { Location = new Point(34, 627), Size = new Size(500, 7), Visible = false };
            Controls.Add(progress);
            percent = LabelAt("", 540, 620, 52, 20, 9F, Palette.Accent, true);
            percent.TextAlign = ContentAlignment.MiddleRight;
            percent.Visible = false;
            LinkLabel website = Link("官網版本與下載", 22, 652, 140);
            website.Click += (sender, e) => OpenUrl(SiteUrl);
            openFolder = Link("開啟遊戲資料夾", 172, 652, 140);
            openFolder.Enabled = false;
            openFolder.Click += (sender, e) => OpenSelectedFolder();
            recover = Link("復原上次安裝", 322, 652, 140);
            // Recovery is only started when nothing else runs and the shown path is an existing
            // directory.
            recover.Click += async (sender, e) => {
                if (!busy && Directory.Exists(folder.Text)) { await Perform(Recover); }
            };
            stop = Link("安全停止", 484, 652, 120);
            stop.AutoSize = true;
            // AutoSize fits the link to its text, then the left edge is moved so its right edge
            // lands at x 606.
            stop.Left = 606 - stop.PreferredWidth;
            stop.Enabled = false;
            // Cancelling only takes effect at the next ThrowIfCancellationRequested or token-aware
            // call, so work in progress finishes its current step.
            stop.Click += (sender, e) => { if (cancellation != null) { cancellation.Cancel(); } };
            recheck = ButtonAt("重新檢查", 18, 680, 170, 42, false);
            recheck.Click += async (sender, e) => await Perform(Check);
            primary = ButtonAt("選擇遊戲資料夾", 198, 680, 410, 42, true);
            primary.Click += async (sender, e) => await Primary();
            // Pressing Enter triggers the same action as clicking the primary button.
            AcceptButton = primary;
            RenderIdle();
            // Called after all controls are added, because the drop handlers are attached
            // recursively to the controls present at this moment.
            EnableDrop(this);
            Shown += async (sender, e) => { if (connectOnShown) { await Startup(); } };
            // While busy the close is refused and cancellation requested; the user has to close
            // again once Perform has finished.
            FormClosing += (sender, e) => {
                if (busy) {
                    e.Cancel = true;
                    if (cancellation != null) { cancellation.Cancel(); }
                    status.Text = patchRunning
                        ? "升版補丁仍在執行，請先在補丁視窗完成或安全停止。"
                        : "正在安全停止，請稍候…";
                }
            };
        }

        /// <summary>
        /// Creates one numbered step row at the given height and adds it to the form.
        /// </summary>
        private StepRow Step(string number, string title, int y) {
            StepRow row = new StepRow { Number = number, Title = title, Location = new Point(34, y), Size = new Size(558, 58) };
            Controls.Add(row); return row;
        }

        /// <summary>
        /// Creates a styled link; UseMnemonic is off so an ampersand in the text is shown
        /// literally.
        /// </summary>
        private LinkLabel Link(string text, int x, int y, int w) {
            LinkLabel link = new LinkLabel { Text = text, Location = new Point(x, y), Size = new Size(w, 22), LinkColor = Color.FromArgb(90, 196, 255), ActiveLinkColor = Color.FromArgb(140, 228, 255), VisitedLinkColor = Color.FromArgb(90, 196, 255), DisabledLinkColor = Color.FromArgb(88, 94, 99), BackColor = BackColor, Font = new Font("Microsoft JhengHei UI", 9.5F), LinkBehavior = LinkBehavior.HoverUnderline, UseMnemonic = false };
            Controls.Add(link); return link;
        }

        /// <summary>
        /// Both return an empty string before the catalog loads, so version texts then read as a
        /// bare "V".
        /// </summary>
        private string Current { get { return core.Catalog == null ? "" : core.Catalog.currentVersion; } }
        private string CurrentMajor { get { return core.Catalog == null ? "" : core.Catalog.currentMajor; } }

        /// <summary>
        /// Uses cancellation.Token, so it must run inside Perform; it overwrites the online label
        /// and the status line.
        /// </summary>
        private async Task LoadRelease() {
            await core.LoadCatalogAsync(cancellation.Token);
            online.Text = "官網最新　主程式 V" + Current;
            status.Text = "版本資訊已更新。請選擇解壓縮後的遊戲資料夾。";
        }

        /// <summary>
        /// Resets headline, rows and primary text for the no-folder state; step 4 wording depends
        /// on whether the code page needs the locale tool.
        /// </summary>
        private void RenderIdle() {
            headline.Text = "選好資料夾，剩下交給我們"; headline.ForeColor = Palette.Accent;
            step1.Set(StepState.Waiting, "選擇資料夾後自動檢查", "等待");
            step2.Set(StepState.Waiting, "需要時會自動下載官方版本，放進遊戲資料夾", "等待");
            step3.Set(StepState.Waiting, "需要時會自動下載、解壓縮，放進遊戲資料夾", "等待");
            if (GuideCore.NeedsLocaleEmulator(codePage)) {
                step4.Set(StepState.Waiting, "你的系統是" + SystemName + "，最後會詢問是否安裝", "等待");
            } else {
                step4.Set(StepState.Waiting, "你的系統是繁體中文，通常不需要", "等待");
            }
            primary.Text = "選擇遊戲資料夾";
        }

        /// <summary>
        /// Assumes inspection is not null; gives the missing, versioned or unreadable wording for
        /// the current executable.
        /// </summary>
        private string ExecutableNow() {
            if (!inspection.executableExists) { return "找不到 MapleStory.exe"; }
            if (!string.IsNullOrEmpty(inspection.executableVersion)) { return "V" + inspection.executableVersion; }
            return "版本無法辨識";
        }

        /// <summary>
        /// Sorts the inspection into one of three exclusive states: blocked (incomplete or no
        /// version), upgrade (usable but not the current major) or ready; for example a complete
        /// folder whose major differs from the catalog is upgrade, not blocked.
        /// </summary>
        private void RenderInspection() {
            if (inspection == null) { RenderIdle(); return; }
            openFolder.Enabled = true;
            bool blocked = inspection.incomplete || string.IsNullOrEmpty(inspection.version);
            bool upgrade = !blocked && !inspection.IsCurrentMajor;
            bool ready = !blocked && !upgrade;
            if (blocked) {
                step1.Set(StepState.Error, string.IsNullOrEmpty(inspection.version)
                    ? "無法辨識版本：可能還沒完整解壓縮，或選錯資料夾"
                    : "V" + inspection.version + "，但有檔案缺少或大小不符", "需處理");
            } else if (upgrade) {
                step1.Set(StepState.Todo, "目前 V" + inspection.version + "　→　需要 V" + CurrentMajor,
                    inspection.patch != null ? "可自動升版" : "需重新下載");
            } else { step1.Set(StepState.Done, "V" + inspection.version + "，與官網版本一致", "完成"); }

            // A matching executable shows as done even when the data is not ready; otherwise it
            // waits until the data is ready.
            if (inspection.executableMatches) {
                step2.Set(StepState.Done, "V" + Current + "，官方檔案", "完成");
            } else if (!ready) {
                step2.Set(StepState.Waiting, "目前 " + ExecutableNow() + "　→　遊戲資料就緒後更新為 V" + Current, "等待");
            } else if (Same(inspection.executableVersion, Current)) {
                step2.Set(StepState.Todo, "目前 V" + Current + "（檔案與官方不同）　→　換成官方 V" + Current, "自動更新");
            } else {
                step2.Set(StepState.Todo, "目前 " + ExecutableNow() + "　→　V" + Current, "自動更新");
            }
            if (inspection.launcherMatches) { step3.Set(StepState.Done, "已放在遊戲資料夾，可以使用", "完成"); }
            else if (!ready) { step3.Set(StepState.Waiting, "遊戲資料就緒後自動安裝", "等待"); }
            else { step3.Set(StepState.Todo, inspection.launcherInstalled ? "已有舊版　→　更新為官網最新版" : "尚未安裝　→　自動下載並放進遊戲資料夾", "自動安裝"); }

            // coreMatches requires the data to be ready as well as the executable and launcher
            // matching.
            bool lrNeeded = LrNeeded; bool lrBad = PathBad; bool coreMatches = ready && inspection.executableMatches && inspection.launcherMatches;
            // The first matching case wins: not offered, path blocked, installed, not needed,
            // skipped, earlier steps unfinished, otherwise recommended.
            if (!inspection.lrpathAvailable) {
                step4.Set(StepState.Waiting, GuideCore.NeedsLocaleEmulator(codePage)
                    ? "官網尚未提供下載，提供後會自動支援"
                    : "你的系統是繁體中文，不需要", "略過");
            } else if (PathBlocked) {
                step4.Set(StepState.Error, (inspection.lrpathInstalled ? "已安裝，但路徑含中文「" : "路徑含中文「") + string.Join("、", inspection.nonAsciiFolders.ToArray()) + "」，LRpath 無法運作", "需處理");
            } else if (inspection.lrpathMatches) {
                step4.Set(StepState.Done, "已放在遊戲資料夾（和 Data 同一層）", "完成");
            } else if (!lrNeeded) {
                step4.Set(StepState.Done, "你的系統是繁體中文，不需要", "不需要");
            } else if (lrSkipped) {
                step4.Set(StepState.Waiting, "已跳過；如果遊戲亂碼或打不開，按重新檢查再安裝", "已跳過");
            } else if (!coreMatches) {
                step4.Set(StepState.Waiting, "你的系統是" + SystemName + "，前面完成後會詢問是否安裝", "等待");
            } else { step4.Set(StepState.Todo, inspection.lrpathInstalled ? "已有舊版　→　更新為官網版本" : "你的系統是" + SystemName + "　→　建議安裝，放在和 Data 同一層", "建議安裝"); }

            // Step 4 counts as ready when it is not needed, skipped, or installed on a path
            // without non-ASCII folders.
            bool lrReady = !lrNeeded || lrSkipped || (inspection.lrpathMatches && !lrBad);
            bool complete = coreMatches && lrReady;
            // Headline priority: path problem (only once data is ready), complete, blocked,
            // upgrade, then the remaining-work message.
            if (ready && PathBlocked) {
                headline.Text = "請把含中文的資料夾改成英文名稱"; headline.ForeColor = Palette.Error;
                primary.Text = "查看改名方法";
                status.Text = "LRpath 是國外軟體，路徑中的「" + string.Join("、", inspection.nonAsciiFolders.ToArray()) + "」要改成英文或數字。";
            } else if (complete) {
                headline.Text = "準備完成！可以開始遊戲了"; headline.ForeColor = Palette.Done;
                // Primary compares primary.Text to this exact string to decide whether a click
                // means launch, so both must change together.
                primary.Text = "開始遊戲";
                status.Text = "按「開始遊戲」開啟「" + System.IO.Path.GetFileName(inspection.launcherPath) + "」。已完成的檔案會略過下載。";
            } else if (blocked) {
                headline.Text = "這個資料夾還不能使用"; headline.ForeColor = Palette.Error; primary.Text = "查看原因與解決方法";
                status.Text = inspection.warnings.Count > 0 ? inspection.warnings[0] : "遊戲資料缺少或大小不符，請先完整解壓縮再檢查。";
            } else if (upgrade) {
                headline.Text = "需要先升級遊戲版本"; headline.ForeColor = Palette.Todo;
                primary.Text = inspection.patch != null ? "一鍵升級並完成準備" : "前往官網下載新版遊戲";
                status.Text = inspection.patch != null
                    ? "會下載升版補丁；補丁完成後，主程式與登入器會自動接著安裝。"
                    : "這個版本沒有自動升版補丁，請到官網下載新版遊戲資料夾。";
            } else {
                headline.Text = "只差一步，按下面按鈕就好"; headline.ForeColor = Palette.Accent;
                primary.Text = "一鍵完成遊戲準備";
                List<string> parts = new List<string>();
                if (!inspection.executableMatches) { parts.Add("主程式 V" + Current); }
                if (!inspection.launcherMatches) { parts.Add("登入器"); }
                // Example: executable and launcher missing and locale tool needed gives three
                // parts and no trailing note; with fewer than three parts the note that other
                // files stay untouched is appended.
                if (lrNeeded && !inspection.lrpathMatches && !lrSkipped) { parts.Add("LRpath（會先詢問）"); }
                // Core files already match here, so the locale tool is the only remaining item.
                if (coreMatches) { headline.Text = "最後一步：轉區工具 LRpath"; primary.Text = "安裝 LRpath 並完成"; }
                status.Text = "會自動下載並放進遊戲資料夾：" + string.Join("、", parts.ToArray()) + (parts.Count < 3 ? "。其他檔案不會動。" : "。");
            }
            // Appended after whichever branch ran, so the duplicate warning is added to any status
            // text.
            if (inspection.duplicateNames != null && inspection.duplicateNames.Count > 0) { status.Text += " 發現帶 (1) 的重複檔，請使用沒有 (1) 的正確登入器。"; }
        }
        /// <summary>
        /// True only when the catalog offers the locale tool and this system's code page needs it.
        /// </summary>
        private bool LrNeeded { get { return inspection != null && inspection.lrpathAvailable && GuideCore.NeedsLocaleEmulator(codePage); } }
        private bool PathBad { get { return inspection != null && inspection.nonAsciiFolders != null && inspection.nonAsciiFolders.Count > 0; } }
        /// <summary>
        /// A non-ASCII path blocks progress only while the locale tool is needed and has not been
        /// skipped.
        /// </summary>
        private bool PathBlocked { get { return LrNeeded && PathBad && !lrSkipped; } }
        private string SystemName { get { return GuideCore.CodePageName(codePage); } }
        /// <summary>
        /// Case-insensitive; an empty or null first value never counts as equal.
        /// </summary>
        private static bool Same(string a, string b) { return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        // 啟動後先顯示官網最新版，再套用上一次/拖入的資料夾。
        private async Task Startup() {
            // If the catalog fails to load, Perform has already reported the error and nothing is
            // preselected.
            await Perform(LoadRelease);
            if (core.Catalog == null) { return; }
            // Preference order: the folder passed in, then a game folder enclosing the program's
            // own directory, then the last saved folder if it still exists.
            string preferred = null, hint = null;
            string embedded = GuideCore.FindEnclosingGameFolder(AppDomain.CurrentDomain.BaseDirectory);
            if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) {
                preferred = initialFolder; hint = "已自動帶入助手所在的遊戲資料夾。";
            } else if (embedded != null) {
                preferred = embedded; hint = "已自動帶入助手所在的遊戲資料夾。";
            } else {
                string last = ReadLastFolder();
                if (last != null && Directory.Exists(last)) { preferred = last; hint = "已自動帶入上次使用的資料夾，不對的話可以重新選擇。"; }
            }
            // The earlier Perform has finished by now, so UseFolder can start its own check.
            if (preferred != null) { await UseFolder(preferred, hint); }
        }

        private async Task ChooseFolder() {
            if (busy) { return; }
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "選擇已解壓縮的楓之谷資料夾（裡面有 Data 資料夾的那一層）", ShowNewFolderButton = false }) {
                string initial = folder.Text;
                // Walks up to the nearest existing ancestor for the dialog's start; the
                // placeholder text yields an empty parent and leaves the dialog at its default.
                while (!string.IsNullOrEmpty(initial) && !Directory.Exists(initial)) { initial = System.IO.Path.GetDirectoryName(initial); }
                if (!string.IsNullOrEmpty(initial)) { dialog.SelectedPath = initial; }
                // Cancelling the dialog leaves the current folder and inspection unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                await UseFolder(dialog.SelectedPath, null);
            }
        }

        /// <summary>
        /// Accepts a file or a folder; archives are rejected with a notice, and any other file is
        /// replaced by its containing folder, so dropping an executable selects its folder.
        /// </summary>
        private async Task UseFolder(string path, string hint) {
            if (busy || string.IsNullOrEmpty(path)) { return; }
            if (File.Exists(path)) {
                string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                if (extension == ".zip" || extension == ".7z" || extension == ".rar") {
                    using (GuideNotice notice = new GuideNotice("這是壓縮檔，還不能直接使用", "請先把「" + System.IO.Path.GetFileName(path) + "」完整解壓縮，等解壓縮跑完後，再選擇解壓出來、裡面有 Data 資料夾的那一層。", "知道了", null, null, NoticeKind.Warning)) { notice.ShowDialog(this); }
                    return;
                }
                path = System.IO.Path.GetDirectoryName(path);
            }
            if (!Directory.Exists(path)) { return; }
            // The resolver may move to an inner game folder and reports that through corrected.
            bool corrected; string valid = GuideCore.ResolveGameFolder(path, out corrected);
            // Caret moved to the end so the tail of a long path stays visible; the skip choice
            // belongs to the previous folder and is cleared.
            folder.Text = valid; folder.SelectionStart = folder.Text.Length; lrSkipped = false;
            folderHint.Text = corrected ? "已自動切換到內層的遊戲資料夾（裡面有 Data 的那一層）。" : (hint ?? DefaultHint);
            // Accent colour marks an automatic correction or a caller hint; the default hint stays
            // muted.
            folderHint.ForeColor = corrected || hint != null ? Palette.Accent : Palette.Muted;
            // Saved before the check runs, so a folder is remembered even when its check fails.
            SaveLastFolder(valid);
            await Perform(Check);
            // The rename dialog opens by itself only for usable data whose path blocks the locale
            // tool.
            if (inspection != null && !inspection.incomplete && !string.IsNullOrEmpty(inspection.version)) {
                if (PathBlocked) { ShowPathProblem(); }
            }
        }

        private string ReadLastFolder() {
            // Read failures and blank files both yield null, so Startup simply skips this source.
            try { if (System.IO.File.Exists(settingsFile)) { string saved = System.IO.File.ReadAllText(settingsFile).Trim(); return saved.Length > 0 ? saved : null; } } catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Creates the settings folder if needed; write failures are ignored and only lose the
        /// remembered folder.
        /// </summary>
        private void SaveLastFolder(string path) { try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(settingsFile)); System.IO.File.WriteAllText(settingsFile, path); } catch (Exception) { } }
        /// <summary>
        /// Drop is accepted only for exactly one path while idle; UseFolder checks busy again
        /// because the state can change between enter and drop.
        /// </summary>
        private void EnableDrop(Control root) {
            root.AllowDrop = true;
            root.DragEnter += (sender, e) => {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                e.Effect = !busy && paths != null && paths.Length == 1 ? DragDropEffects.Copy : DragDropEffects.None;
            };
            root.DragDrop += async (sender, e) => {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null && paths.Length == 1) { await UseFolder(paths[0], null); }
            };
            foreach (Control child in root.Controls) { EnableDrop(child); }
        }

        /// <summary>
        /// Refreshes the catalog on every check so comparisons use the latest release, then
        /// replaces inspection and redraws.
        /// </summary>
        private async Task Check() {
            await LoadRelease();
            if (!Directory.Exists(folder.Text)) { inspection = null; RenderIdle(); return; }
            inspection = await core.InspectAsync(folder.Text, cancellation.Token);
            RenderInspection();
        }

        /// <summary>
        /// With no valid folder the click opens the folder dialog instead.
        /// </summary>
        private async Task Primary() {
            if (busy) { return; }
            if (!Directory.Exists(folder.Text)) { await ChooseFolder(); return; }
            // Launch intent is read before Perform because Check rewrites primary.Text.
            bool showReasons = false, showPath = false, launchRequested = primary.Text == "開始遊戲";
            // Dialogs that may start another action are only flagged here and shown after Perform
            // ends, when busy is false and ChooseFolder is allowed again.
            await Perform(async () => {
                await Check();
                if (inspection == null) { return; }
                if (inspection.incomplete || string.IsNullOrEmpty(inspection.version)) { showReasons = true; return; }
                if (PathBlocked) { showPath = true; return; }
                if (!inspection.IsCurrentMajor) {
                    // Without a patch the only way forward is the website, so the run ends here.
                    if (inspection.patch == null) { OpenUrl(SiteUrl); return; }
                    // Continues only if the patch ran successfully and the re-check now shows a
                    // complete folder at the current major.
                    if (!await RunPatch() || inspection == null || inspection.incomplete || !inspection.IsCurrentMajor) { return; }
                }
                // Launches only when every required step matches; otherwise InstallRemaining fills
                // gaps and offers to start when done.
                if (launchRequested && inspection.executableMatches && inspection.launcherMatches && (!LrNeeded || lrSkipped || inspection.lrpathMatches)) { await StartGame(); return; }
                await InstallRemaining();
            });
            if (showReasons) { ShowReasons(); } if (showPath) { ShowPathProblem(); }
        }

        /// 下載並啟動官方升版補丁；補丁結束後重新檢查。
        private async Task<bool> RunPatch() {
            // Returns true only when the patcher exits with code 0, no cancellation was requested
            // and a fresh Check ran.
            step1.Set(StepState.Working, "正在下載並校驗升版補丁…", "處理中");
            // Checked before the download and again before launching, since the game may have been
            // started during the download.
            await EnsureIdle();
            PreparedPatch prepared = await core.ApplyPatchAsync(folder.Text, cancellation.Token);
            // Stops before the confirmation notice if the user cancelled during the download.
            cancellation.Token.ThrowIfCancellationRequested();
            await EnsureIdle();
            using (GuideNotice notice = new GuideNotice("升版補丁已下載完成",
                "接下來會開啟升版補丁視窗，請在補丁裡選擇這個資料夾：\r\n"
                + folder.Text
                + "\r\n\r\n補丁完成並關閉後，助手會自動接著安裝主程式與登入器，不用再按一次。",
                "開啟升版補丁", "先返回", null, NoticeKind.Info)) {
                notice.ShowDialog(this);
                // Choice 1 is the first button; any other choice redraws the current state and
                // stops without running the patcher.
                if (notice.Choice != 1) {
                    RenderInspection();
                    return false;
                }
            }
            int exit;
            // While the flag is set, closing shows the patch message; the wait below is not
            // token-aware, so it lasts until the patcher exits.
            patchRunning = true;
            try {
                using (Process patcher = Process.Start(new ProcessStartInfo(
                    prepared.executablePath) { UseShellExecute = true, WorkingDirectory = prepared.directory })) {
                    status.Text = "請在升版補丁視窗完成更新；完成後這裡會自動繼續。";
                    step1.Set(StepState.Working, "升版補丁執行中，請在補丁視窗操作", "處理中");
                    // Waits on a pool thread so the form keeps painting while the external patcher
                    // runs.
                    await Task.Run(() => patcher.WaitForExit());
                    exit = patcher.ExitCode;
                }
            } finally { patchRunning = false; }
            // A non-zero exit keeps the folder as is and tells the user where the patch lives so
            // it can resume or roll back.
            if (exit != 0) {
                status.Text = "升版補丁尚未正常完成，請使用同一份補丁繼續或還原。";
                RenderInspection();
                using (GuideNotice result = new GuideNotice(
                    "升版補丁尚未完成",
                    "補丁退出代碼：" + exit + "。請保留遊戲資料夾中的工作紀錄，再使用同一份補丁繼續或還原。\r\n\r\n補丁位置：\r\n" + prepared.directory,
                    "知道了", null, null, NoticeKind.Warning)) { result.ShowDialog(this); }
                return false;
            }
            if (cancellation.IsCancellationRequested) { return false; }
            await Check();
            return true;
        }

        /// <summary>
        /// Expects inspection to be non-null; repairs the executable before the launcher, then
        /// re-checks so later steps see real file states.
        /// </summary>
        private async Task InstallRemaining() {
            if (!inspection.executableMatches || !inspection.launcherMatches) {
                await EnsureLauncherIdle();
                if (!inspection.executableMatches) {
                    step2.Set(StepState.Working, "正在下載官方主程式 V" + Current + "，完成後放進遊戲資料夾", "處理中");
                    await core.RepairExecutableAsync(folder.Text, cancellation.Token);
                    // Marked done right away; the Check after both repairs redraws from the actual
                    // inspection.
                    step2.Set(StepState.Done, "V" + Current + "，官方檔案", "完成");
                }
                if (!inspection.launcherMatches) {
                    step3.Set(StepState.Working, "正在下載、備份舊檔，完成後校驗 3 個檔案", "處理中");
                    // Checked again because the executable download can take long enough for a
                    // launcher to be started.
                    await EnsureLauncherIdle();
                    await core.InstallLauncherAsync(folder.Text, cancellation.Token);
                }
                await Check();
            }
            // The locale tool is offered only after executable and launcher match. Choice 1
            // installs, choice 2 marks it skipped, any other choice returns without the final
            // confirmation.
            if (inspection.executableMatches && inspection.launcherMatches && LrNeeded && !inspection.lrpathMatches && !lrSkipped) {
                string target = System.IO.Path.Combine(inspection.root, "LRpath");
                using (GuideNotice ask = new GuideNotice(
                    "要安裝轉區工具 LRpath 嗎？",
                    "偵測到你電腦的「非 Unicode 程式語言」是：" + SystemName + "，不是繁體中文。\r\n這種情況需要 LRpath，遊戲才能正常開啟，文字也不會變成亂碼。\r\n\r\n助手會自動下載、校驗並解壓縮，放到遊戲資料夾裡和 Data 同一層：\r\n" + target,
                    "安裝 LRpath（建議）", "不需要，跳過", null, NoticeKind.Info)) {
                    ask.ShowDialog(this);
                    if (ask.Choice == 1) {
                        await EnsureIdle();
                        step4.Set(StepState.Working, "正在下載並解壓縮，完成後放到和 Data 同一層", "處理中");
                        await core.InstallLrpathAsync(folder.Text, cancellation.Token);
                        await Check();
                    } else if (ask.Choice == 2) {
                        lrSkipped = true; RenderInspection();
                    } else { RenderInspection(); return; }
                }
            }
            // Runs even after a skip; ConfirmReadyAsync replaces inspection before the success
            // notice, and the game starts only on choice 1.
            if (inspection.executableMatches && inspection.launcherMatches) {
                await EnsureLauncherIdle();
                inspection = await core.ConfirmReadyAsync(folder.Text, cancellation.Token);
                RenderInspection();
                using (GuideNotice done = new GuideNotice("準備完成！可以開始遊戲了",
                       "3 個登入器檔案都已完成校驗。\r\n按「開始遊戲」開啟「貓貓TMS登入器.exe」，或選「稍後」保留準備完成的狀態。\r\n\r\n助手不會自動啟動遊戲。",
                       "開始遊戲", "稍後", null, NoticeKind.Success)) {
                    done.ShowDialog(this);
                    if (done.Choice == 1) {
                        await StartGame();
                    }
                }
            }
        }

        /// <summary>
        /// Re-confirms the folder and aborts before launching if cancellation was requested
        /// meanwhile.
        /// </summary>
        private async Task StartGame() {
            await EnsureLauncherIdle();
            inspection = await core.ConfirmReadyAsync(folder.Text, cancellation.Token);
            RenderInspection();
            cancellation.Token.ThrowIfCancellationRequested();
            using (Process launcher = Process.Start(new ProcessStartInfo(inspection.launcherPath) {
                UseShellExecute = true,
                WorkingDirectory = inspection.root })) {
                // 只用來確認 Windows 已送出開啟登入器的要求。
            }
            status.Text = "已開啟貓貓TMS登入器，請在登入器中登入並開始遊戲。";
        }

        /// <summary>
        /// Loops until the scan finds no blockers; unlike EnsureIdle it never closes anything, and
        /// backing out throws OperationCanceledException, which Perform reports as a safe stop.
        /// </summary>
        private async Task EnsureLauncherIdle() {
            while (true) {
                cancellation.Token.ThrowIfCancellationRequested();
                List<LauncherProcessSnapshot> blockers = await Task.Run(() => ScanLauncherProcesses());
                if (blockers.Count == 0) {
                    return;
                }
                StringBuilder text = new StringBuilder("請先手動關閉下列程式，再按「我已關閉，重新檢查」。關閉後才能繼續；助手不會替你強制結束程式。\r\n\r\n");
                foreach (LauncherProcessSnapshot p in blockers) {
                    text.Append(p.Name).Append("（PID ").Append(p.Pid).AppendLine("）")
                        .AppendLine(p.ImagePath ?? "無法確認路徑，請手動關閉。");
                }
                using (GuideNotice notice = new GuideNotice("請先關閉遊戲、登入器或 HostShield",
                    text.ToString(), "我已關閉，重新檢查", "返回", null, NoticeKind.Warning)) {
                    notice.ShowDialog(this);
                    if (notice.Choice != 1) {
                        throw new OperationCanceledException();
                    }
                }
            }
        }

        /// <summary>
        /// Choice 1 opens the website; choice 2 posts the folder dialog with BeginInvoke so it runs
        /// after this notice is disposed and the caller returns.
        /// </summary>
        private void ShowReasons() {
            StringBuilder text = new StringBuilder("助手在這個資料夾發現以下問題：\r\n");
            if (inspection != null) { foreach (string reason in inspection.warnings) { text.Append("・").AppendLine(reason); } }
            text.Append("\r\n常見原因：\r\n・壓縮檔還沒完整解壓縮完（請等解壓縮跑完再選）\r\n・選到外層或錯誤的資料夾，請選裡面有 Data 資料夾的那一層\r\n・資料夾裡混入了不同版本的檔案");
            using (GuideNotice notice = new GuideNotice("這個資料夾還不能使用", text.ToString(), "前往官網下載完整遊戲", "重新選擇資料夾", "關閉", NoticeKind.Warning)) { notice.ShowDialog(this); if (notice.Choice == 1) { OpenUrl(SiteUrl); } else if (notice.Choice == 2) { BeginInvoke(new Action(ChooseFolderLater)); } }
        }

        /// <summary>
        /// Bridges the posted delegate to the async ChooseFolder; ChooseFolder itself returns early
        /// while busy.
        /// </summary>
        private async void ChooseFolderLater() {
            await ChooseFolder();
        }

        /// <summary>
        /// Explorer selection targets the first non-ASCII folder, falling back to the whole path.
        /// </summary>
        private void ShowPathProblem() {
            string oldPath = folder.Text;
            string first = FirstNonAsciiFolder(oldPath);
            string names = inspection != null ? string.Join("、", inspection.nonAsciiFolders.ToArray()) : "";
            string text = "你的系統是" + SystemName + "，需要使用 LRpath。LRpath 是國外軟體，路徑裡不能有中文或全形字"
                + ((inspection != null && inspection.lrpathInstalled) ? "，就算已經安裝也無法正常運作" : "") + "。\r\n\r\n"
                + "目前的路徑：" + oldPath + "\r\n要改名的資料夾：「" + names + "」\r\n\r\n"
                + "處理方法：\r\n"
                + "1. 按「打開位置去改名」，檔案總管會選好這個資料夾\r\n"
                + "2. 按 F2，改成英文或數字（例如 game），按 Enter\r\n"
                + "3. 回到這裡按「改好了，重新選擇」，選擇改名後的遊戲資料夾（裡面有 Data 的那一層）\r\n\r\n"
                + "改名前請先關閉遊戲和登入器。";
            using (GuideNotice notice = new GuideNotice("請把含中文的資料夾改成英文名稱", text, "打開位置去改名", "改好了，重新選擇", "先跳過 LRpath", NoticeKind.Warning)) {
                // Choice 1 opens the rename location and returns true for it, false for every
                // other choice.
                notice.KeepOpen = choice => { if (choice != 1) { return false; } OpenRenameLocation(first ?? oldPath); return true; };
                notice.ShowDialog(this);
                // Choice 2 picks a new folder after the dialog closes; choice 3 skips the locale
                // tool, which removes the path block.
                if (notice.Choice == 2) {
                    BeginInvoke(new Action(ChooseFolderLater));
                } else if (notice.Choice == 3) {
                    lrSkipped = true; RenderInspection();
                }
            }
        }

        /// <summary>
        /// Rebuilds the path one segment at a time and returns it up to the first segment holding a
        /// character above 127; for D:\遊戲\client it returns D:\遊戲, and for an all-ASCII path null.
        /// </summary>
        private static string FirstNonAsciiFolder(string path) {
            if (!string.IsNullOrEmpty(path)) {
                string root = System.IO.Path.GetPathRoot(path) ?? "";
                string current = root;
                string rest = path.Substring(root.Length);
                foreach (string part in rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                    current = System.IO.Path.Combine(current, part);
                    foreach (char c in part) {
                        if (c > 127) { return current; }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Opens Explorer with the log file selected; failures are ignored because the log is only
        /// a convenience.
        /// </summary>
        private void ShowLogFile(string path) {
            try {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            } catch (Exception) { }
        }

        /// <summary>
        /// An existing folder is selected in its parent window; otherwise the parent is opened
        /// directly; errors are ignored.
        /// </summary>
        private void OpenRenameLocation(string path) {
            try {
                if (Directory.Exists(path)) { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
                else if (Directory.Exists(System.IO.Path.GetDirectoryName(path))) { Process.Start(new ProcessStartInfo(System.IO.Path.GetDirectoryName(path)) { UseShellExecute = true }); }
            } catch (Exception) { }
        }

        /// <summary>
        /// Choice 1 rescans; choice 2 closes each closable process and then rescans; any other
        /// choice, or choice 2 when nothing is closable and the button means return, throws
        /// OperationCanceledException.
        /// </summary>
        private async Task EnsureIdle() {
            // 遊戲或登入器已開啟時不繼續安裝/修復，但保留取消走同一條路徑。
            while (true) {
                cancellation.Token.ThrowIfCancellationRequested();
                List<LauncherProcessSnapshot> blockers = await Task.Run(() => ScanFolderProcesses());
                if (blockers.Count == 0) { return; }
                StringBuilder text = new StringBuilder("請先關閉遊戲與登入器，再繼續更新。\r\n\r\n");
                bool canOfferClose = false;
                foreach (LauncherProcessSnapshot process in blockers) {
                    canOfferClose |= process.CanClose;
                    text.Append(process.Name).Append("（PID ").Append(process.Pid).AppendLine("）")
                        .AppendLine(process.ImagePath ?? "無法確認路徑，請手動關閉。");
                }
                using (GuideNotice notice = new GuideNotice("有程式正在使用這個遊戲資料夾", text.ToString(),
                    "我已關閉，重新檢查", canOfferClose ? "讓工具關閉登入器" : "返回", "取消", NoticeKind.Warning)) {
                    notice.ShowDialog(this);
                    if (notice.Choice == 1) {
                        continue;
                    }
                    if (notice.Choice != 2 || !canOfferClose) {
                        throw new OperationCanceledException();
                    }
                }
                foreach (LauncherProcessSnapshot process in blockers) {
                    if (!process.CanClose) {
                        continue;
                    }
                    // Tries a normal close first; force is only attempted after the user agrees in
                    // the follow-up notice.
                    LauncherCloseResult result = await Task.Run(() => LauncherProcessGuard.CloseConfirmed(folder.Text, process, false, cancellation.Token));
                    if (result == LauncherCloseResult.NeedsForceConsent) {
                        using (GuideNotice force = new GuideNotice(
                            "登入器仍未退出",
                            "是否強制關閉下列登入器？未儲存的登入器內容可能遺失。\r\n\r\n" + process.ImagePath,
                            "返回自行關閉", "強制關閉這一個", null, NoticeKind.Warning)) {
                            force.ShowDialog(this);
                            if (force.Choice == 2) {
                                await Task.Run(() => LauncherProcessGuard.CloseConfirmed(folder.Text, process, true, cancellation.Token));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Re-entry is ignored. Each run gets a new token; cancellation shows a stop message, and
        /// other exceptions show their message with an optional log link. The finally block always
        /// restores buttons and hides the progress bar.
        /// </summary>
        private async Task Perform(Func<Task> action) {
            if (busy) {
                return;
            }
            busy = true; cancellation = new CancellationTokenSource();
            choose.Enabled = primary.Enabled = recheck.Enabled = recover.Enabled = false; stop.Enabled = true;
            progress.Value = 0; percent.Text = "0%"; progress.Visible = percent.Visible = true;
            try {
                await action();
            } catch (OperationCanceledException) {
                status.Text = "已安全停止。排除問題後可重新檢查並繼續。";
                RenderAfterStop();
            } catch (Exception exception) {
                status.Text = "這一步尚未完成，請查看提示後重試。";
                RenderAfterStop();
                // A load failure leaves the catalog null, so the online label reports that the
                // release is unavailable.
                if (core.Catalog == null) { online.Text = "暫時無法取得官網版本"; }
                GuideCore.DownloadFailedException failure = exception as GuideCore.DownloadFailedException;
                // Only download failures carry a log path, and the link is offered only if that
                // file exists.
                string logFile = failure != null ? failure.LogPath : null;
                bool haveLog = !string.IsNullOrEmpty(logFile) && System.IO.File.Exists(logFile);
                using (GuideNotice notice = new GuideNotice("尚未完成，請依提示處理", exception.Message, "知道了", haveLog ? "打開記錄檔位置" : null, null, NoticeKind.Error)) { notice.ShowDialog(this); if (haveLog && notice.Choice == 2) { ShowLogFile(logFile); } }
            } finally {
                // Nulled after disposal so later code cannot use a disposed source; the stop link
                // is disabled at the same time.
                busy = false; cancellation.Dispose(); cancellation = null;
                choose.Enabled = primary.Enabled = recheck.Enabled = recover.Enabled = true; stop.Enabled = false;
                progress.Visible = percent.Visible = false;
            }
        }
        /// <summary>
        /// Redraws from the last state but keeps the status message, which the redraw would
        /// otherwise overwrite.
        /// </summary>
        private void RenderAfterStop() { string message = status.Text; if (inspection != null) { RenderInspection(); } else { RenderIdle(); } status.Text = message; }
        private void OpenSelectedFolder() { if (Directory.Exists(folder.Text)) { Process.Start(new ProcessStartInfo(folder.Text) { UseShellExecute = true }); } }
        private static void OpenUrl(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        protected override void Dispose(bool disposing) { if (disposing && core != null) { core.Dispose(); } base.Dispose(disposing); }

        /// <summary>
        /// Loads the catalog only if missing, makes sure nothing holds the folder, lets the core
        /// recover pending work, then re-checks.
        /// </summary>
        private async Task Recover() {
            if (core.Catalog == null) { await LoadRelease(); }
            await EnsureIdle();
            await core.RecoverPendingAsync(folder.Text, cancellation.Token);
            await Check();
        }

        /// <summary>
        /// Both scans ask the process guard about the currently shown folder.
        /// </summary>
        private List<LauncherProcessSnapshot> ScanLauncherProcesses() { return LauncherProcessGuard.Scan(folder.Text); }
        private List<LauncherProcessSnapshot> ScanFolderProcesses() { return LauncherProcessGuard.Scan(folder.Text); }
    }
}
