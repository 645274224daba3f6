/*
 * Finds running processes that belong to a chosen game folder, and closes only launcher processes
 * whose identity is confirmed. Scan normalizes the root and walks the adapter's process list. It
 * keeps any process whose image lies under the root, or whose path is unreadable but whose name or
 * title suggests the game or a launcher. Each kept entry is flagged Eligible when the tool itself
 * may close it. CloseConfirmed re-checks that flag, opens a lease, and compares PID, creation time
 * and path again right before it asks the process to close or kills it. An unforced close that
 * times out returns NeedsForceConsent, so the caller can retry with force set. The Windows adapter
 * does this work with kernel32 and user32 calls, and each lease owns one process handle until it
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace VersionUpgrade
{
    /// <summary>
    /// Source of process snapshots and leases; the overloads that accept one let another
    /// implementation replace the Windows adapter.
    /// </summary>
    public interface ILauncherProcessAdapter
    {
        List<LauncherProcessSnapshot> Enumerate();
        ILauncherProcessLease Open(int pid, bool allowTermination);
    }
    /// <summary>
    /// A lease holds one opened process, so identity, exit state and close actions all refer to the
    /// same handle until Dispose.
    /// </summary>
    public interface ILauncherProcessLease : IDisposable
    {
        LauncherProcessSnapshot ReadIdentity();
        bool HasExited { get; }
        bool RequestClose();
        bool WaitForExit(int milliseconds);
        void Terminate();
    }
    /// <summary>
    /// NeedsForceConsent comes only from an unforced close whose process is still running after the
    /// wait.
    /// </summary>
    public enum LauncherCloseResult { Exited, NeedsForceConsent }
    public enum StepState { Waiting, Working, Todo, Done, Error }
    public static class LauncherProcessGuard
    {
        /// <summary>
        /// Shared default adapter used by the overloads that take no adapter.
        /// </summary>
        static readonly ILauncherProcessAdapter real = new WindowsLauncherProcessAdapter();
        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every public entry point calls this first, so WithinRoot always compares against the
        /// same full, separator-free form of the root.
        /// </summary>
        public static string NormalizeRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new IOException("請先選擇遊戲資料夾。");
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // Rejects UNC paths, a bare drive root and missing folders. For example, "C:\" trims
            // to "C:", which equals its trimmed root. The returned root has no trailing separator,
            // and WithinRoot relies on that.
            if (full.StartsWith("\\\\") || full == Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar) || !Directory.Exists(full))
                throw new IOException("請選擇本機實際遊戲資料夾。");
            RejectLinks(full);
            return full;
        }

        /// <summary>
        /// Walks from the path up through each parent to the drive root, throwing on the first
        /// component that exists and is a reparse point, such as a symbolic link or junction.
        /// Components that do not exist are skipped. For "D:\Game\a.exe" it checks a.exe, then
        /// D:\Game, then D:\.
        /// </summary>
        static void RejectLinks(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("無法確認連結路徑中的程序，請手動關閉登入器。");
                if (current == Path.GetPathRoot(current)) return;
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Blank or relative paths, including the null path of an unreadable process, are never
        /// inside the root; malformed paths count as outside instead of throwing.
        /// </summary>
        static bool WithinRoot(string root, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return false;
            // The added separator stops a sibling folder such as "D:\Game2" from matching root
            // "D:\Game". A file directly named by root itself never matches.
            try { return Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
        }

        /// <summary>
        /// Matches by process name or by image file name, so the game is recognized even when its
        /// path could not be read.
        /// </summary>
        static bool IsMaple(LauncherProcessSnapshot p)
        {
            return Same(p.Name, "MapleStory") || (!string.IsNullOrEmpty(p.ImagePath) && Same(Path.GetFileName(p.ImagePath), "MapleStory.exe"));
        }

        /// <summary>
        /// Four launcher file names are accepted on name alone; the remaining file name also needs
        /// the trimmed window title "TMS Login". The title must not be null; the shown adapter
        /// supplies an empty string when a process has no window.
        /// </summary>
        static bool KnownName(string filename, string title)
        {
            if (Same(filename, "TMS Login.exe") || Same(filename, "TMSLogin.exe") ||
                Same(filename, "貓貓TMS登入器.exe") || Same(filename, "貓貓 TMS 登入器.exe")) return true;
            return Same(filename, "LoginBate.vmp-300106.exe") && Same(title.Trim(), "TMS Login");
        }

        /// <summary>
        /// Decides whether the tool may close a process. It rejects a missing PID, this tool's own
        /// process, an unknown creation time, an image outside the root and the game itself. IO or
        /// access errors from the link check yield false rather than propagating.
        /// </summary>
        static bool Eligible(string root, LauncherProcessSnapshot p)
        {
            if (p.Pid <= 0 || p.Pid == Process.GetCurrentProcess().Id || p.CreationUtcTicks <= 0 || !WithinRoot(root, p.ImagePath) || IsMaple(p)) return false;
            try
            {
                RejectLinks(p.ImagePath);
                return KnownName(Path.GetFileName(p.ImagePath), p.Title);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static List<LauncherProcessSnapshot> Scan(string root)
        {
            return Scan(root, real);
        }

        /// <summary>
        /// The result lists every blocker, closable or not; callers read the Eligible flag to know
        /// which entries CloseConfirmed will accept.
        /// </summary>
        public static List<LauncherProcessSnapshot> Scan(string root, ILauncherProcessAdapter adapter)
        {
            root = NormalizeRoot(root);
            var list = new List<LauncherProcessSnapshot>();
            foreach (var raw in adapter.Enumerate())
            {
                if (raw.Pid == Process.GetCurrentProcess().Id) continue;
                bool unknown = string.IsNullOrWhiteSpace(raw.ImagePath);
                // A process without a readable path is kept only when its name or title hints at
                // the game, a launcher or HostShield. Example: a pathless process named
                // "MapleStory" is listed, but Eligible is false because WithinRoot fails on its
                // null path.
                if (!WithinRoot(root, raw.ImagePath) && !(unknown && (IsMaple(raw) || KnownName(raw.Name + ".exe", raw.Title) || Same(raw.Name, "HostShield") || Same(raw.Title.Trim(), "TMS Login"))))
                    continue;
                // Builds a fresh snapshot so that the eligibility comes from this root rather than
                // from the adapter.
                list.Add(new LauncherProcessSnapshot(raw.Pid, raw.ImagePath, raw.CreationUtcTicks, raw.Title, raw.Name, Eligible(root, raw)));
            }
            // PID order keeps the list, and the names shown to the user, stable between scans.
            list.Sort((a, b) => a.Pid.CompareTo(b.Pid));
            return list;
        }

        /// <summary>
        /// Any listed process, eligible or not, blocks the upgrade. The message joins entries as
        /// "Name（PID n）".
        /// </summary>
        public static void AssertNoBlockers(string root)
        {
            var items = Scan(root);
            if (items.Count == 0) return;
            var names = new StringBuilder();
            foreach (var item in items)
            {
                if (names.Length > 0) names.Append("、");
                names.Append(item.Name).Append("（PID ").Append(item.Pid).Append("）");
            }
            throw new IOException("請先關閉遊戲資料夾內正在執行的程式，再重新檢查：" + names);
        }

        /// <summary>
        /// Creation time guards against PID reuse: a new process that receives the same PID has
        /// different ticks and is refused. Both snapshots must also still be eligible, so a title
        /// change on the live process can fail the check.
        /// </summary>
        static void AssertIdentity(string root, LauncherProcessSnapshot expected, LauncherProcessSnapshot actual)
        {
            if (expected == null || actual == null || expected.Pid != actual.Pid ||
                expected.CreationUtcTicks != actual.CreationUtcTicks || !Same(expected.ImagePath, actual.ImagePath) ||
                !Eligible(root, expected) || !Eligible(root, actual))
                throw new IOException("程序身分或路徑已變更，沒有關閉任何新程序。請重新檢查。");
        }

        public static LauncherCloseResult CloseConfirmed(string root, LauncherProcessSnapshot snapshot, bool force, CancellationToken cancel)
        {
            return CloseConfirmed(root, snapshot, force, cancel, real);
        }

        public static LauncherCloseResult CloseConfirmed(string root, LauncherProcessSnapshot snapshot, bool force, CancellationToken cancel, ILauncherProcessAdapter adapter)
        {
            root = NormalizeRoot(root);
            cancel.ThrowIfCancellationRequested();
            // Eligibility is checked before any handle is opened, so an out-of-root or
            // unrecognized process is never touched.
            if (snapshot == null || !Eligible(root, snapshot)) throw new IOException("只能由工具關閉所選資料夾內、已確認身分的 TMS Login；請手動關閉其他程式。");
            // The terminate right is requested only when force is set, so an unforced lease cannot
            // kill the process.
            using (var lease = adapter.Open(snapshot.Pid, force))
            {
                if (lease.HasExited) return LauncherCloseResult.Exited;
                var current = lease.ReadIdentity();
                AssertIdentity(root, snapshot, current);
                cancel.ThrowIfCancellationRequested();
                // Identity is read again immediately before acting, narrowing the gap between the
                // check and the close or kill.
                if (force)
                {
                    if (lease.HasExited) return LauncherCloseResult.Exited;
                    AssertIdentity(root, snapshot, lease.ReadIdentity());
                    lease.Terminate();
                }
                else
                {
                    if (lease.HasExited) return LauncherCloseResult.Exited;
                    AssertIdentity(root, snapshot, lease.ReadIdentity());
                    lease.RequestClose();
                }
                // Polls about five seconds in total (20 waits of 250 ms), honoring cancellation
                // between slices. RequestClose's return value is not used here; only the exit
                // decides the outcome.
                for (int i = 0; i < 20; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (lease.WaitForExit(250)) return LauncherCloseResult.Exited;
                }
                if (lease.HasExited) return LauncherCloseResult.Exited;
                // After a forced kill there is no further step to offer, so a process that is
                // still alive stops the upgrade with an exception.
                if (force) throw new IOException("登入器尚未確認退出，已停止升版。請手動關閉後重新檢查。");
                return LauncherCloseResult.NeedsForceConsent;
            }
        }
    }

    /// <summary>
    /// Implements the adapter with raw Windows process handles, so that identity can be checked and
    /// the process closed through the same handle.
    /// </summary>
    sealed class WindowsLauncherProcessAdapter : ILauncherProcessAdapter
    {
        /// <summary>
        /// Open combines the first three values into access rights, and WaitForExit compares wait
        /// results against the last two.
        /// </summary>
        const uint Synchronize = 0x00100000, Query = 0x1000, TerminateRight = 0x0001, WaitObject = 0, WaitTimeout = 258;
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr handle, uint code);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowCallback callback, IntPtr parameter);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr window, StringBuilder text, int maximum);
        delegate bool EnumWindowCallback(IntPtr window, IntPtr parameter);

        /// <summary>
        /// Maps each PID to the title of the first visible window that passes the GetWindow filter;
        /// later windows of the same process are ignored, and a title is cut to the 1024-character
        /// buffer.
        /// </summary>
        static Dictionary<int, string> WindowTitles()
        {
            var titles = new Dictionary<int, string>();
            EnumWindows((window, unused) => {
                if (!IsWindowVisible(window) || GetWindow(window, 4) != IntPtr.Zero) return true;
                uint process;
                GetWindowThreadProcessId(window, out process);
                if (process == 0 || titles.ContainsKey((int)process)) return true;
                var text = new StringBuilder(1024);
                GetWindowText(window, text, text.Capacity);
                titles[(int)process] = text.ToString();
                return true;
            }, IntPtr.Zero);
            return titles;
        }

        /// <summary>
        /// Re-enumerates every top-level window on each call and returns an empty string when the
        /// PID has none.
        /// </summary>
        static string WindowTitle(int pid)
        {
            string title;
            return WindowTitles().TryGetValue(pid, out title) ? title : "";
        }

        /// <summary>
        /// Titles are gathered once for the whole pass. Each process is opened without the
        /// terminate right only to read its identity. If the open or read fails, a fallback
        /// snapshot with a null path and zero creation time is added, which Eligible always
        /// rejects. Processes that vanish mid-read are dropped.
        /// </summary>
        public List<LauncherProcessSnapshot> Enumerate()
        {
            var result = new List<LauncherProcessSnapshot>();
            var titles = WindowTitles();
            foreach (var candidate in Process.GetProcesses())
            using (candidate)
            {
                try
                {
                    string title;
                    if (!titles.TryGetValue(candidate.Id, out title)) title = "";
                    try
                    {
                        using (var lease = (Lease)Open(candidate.Id, false))
                        {
                            // A process that has already exited is left out.
                            if (!lease.HasExited) result.Add(lease.ReadIdentity(title));
                        }
                    }
                    catch (Win32Exception) { result.Add(new LauncherProcessSnapshot(candidate.Id, null, 0, title, candidate.ProcessName, false)); }
                    catch (IOException) { result.Add(new LauncherProcessSnapshot(candidate.Id, null, 0, title, candidate.ProcessName, false)); }
                }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
                catch (Win32Exception) { }
            }
            return result;
        }

        /// <summary>
        /// A failed OpenProcess throws rather than retrying with other rights.
        /// </summary>
        public ILauncherProcessLease Open(int pid, bool allowTermination)
        {
            uint access = Query | Synchronize | (allowTermination ? TerminateRight : 0);
            var handle = OpenProcess(access, false, pid);
            if (handle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "無法取得程序權限；不會自動提權，請手動關閉登入器。");
            return new Lease(handle, pid, allowTermination);
        }

        /// <summary>
        /// Owns a single process handle; the PID is kept only to look up the window title and to
        /// cross-check in RequestClose.
        /// </summary>
        sealed class Lease : ILauncherProcessLease
        {
            IntPtr handle;
            readonly int pid;
            readonly bool canTerminate;
            public Lease(IntPtr value, int processId, bool allowTermination) { handle = value; pid = processId; canTerminate = allowTermination; }
            /// <summary>
            /// A zero-timeout wait, so it never blocks.
            /// </summary>
            public bool HasExited { get { return WaitForExit(0); } }
            public LauncherProcessSnapshot ReadIdentity() { return ReadIdentity(WindowTitle(pid)); }
            /// <summary>
            /// Creation FILETIME becomes UTC ticks, the same form AssertIdentity compares. Name is
            /// the file name without extension, which is why Scan appends ".exe" before calling
            /// KnownName. The eligible flag is always false here, and Scan recomputes it.
            /// </summary>
            public LauncherProcessSnapshot ReadIdentity(string title)
            {
                long created, exited, kernel, user;
                if (!GetProcessTimes(handle, out created, out exited, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error());
                var path = new StringBuilder(32768);
                int capacity = path.Capacity;
                if (!QueryFullProcessImageName(handle, 0, path, ref capacity)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return new LauncherProcessSnapshot(pid, Path.GetFullPath(path.ToString()),
                    DateTime.FromFileTimeUtc(created).Ticks, title, Path.GetFileNameWithoutExtension(path.ToString()), false);
            }
            /// <summary>
            /// Process.GetProcessById looks the PID up afresh, so its start time is compared with
            /// the handle's creation time. This confirms both refer to the same process before the
            /// main window is asked to close.
            /// </summary>
            public bool RequestClose()
            {
                if (HasExited) return true;
                var expected = ReadIdentity();
                using (var process = Process.GetProcessById(pid))
                {
                    var started = process.StartTime;
                    if (started.ToUniversalTime().Ticks != expected.CreationUtcTicks) throw new IOException("程序已變更，請重新檢查。");
                    return process.CloseMainWindow();
                }
            }
            /// <summary>
            /// Results other than signaled or timed out, such as a failed wait, throw.
            /// </summary>
            public bool WaitForExit(int milliseconds)
            {
                uint result = WaitForSingleObject(handle, (uint)milliseconds);
                if (result == WaitObject) return true;
                if (result == WaitTimeout) return false;
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            /// <summary>
            /// Refuses on a lease opened without allowTermination, even if the caller reaches this
            /// directly.
            /// </summary>
            public void Terminate()
            {
                if (!canTerminate) throw new InvalidOperationException("未授權強制關閉。");
                if (!TerminateProcess(handle, 1)) throw new Win32Exception(Marshal.GetLastWin32Error(), "無法關閉登入器，請手動處理。");
            }
            /// <summary>
            /// The handle is zeroed after closing, so a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; }
            }
        }
    }
}
