/*
 * Downloads release parts from the catalog and installs them into a game folder: the main
 * executable, a launcher, an LRpath folder and upgrade patches. Each public step reads Current()
 * once, inspects the folder, downloads the artifact and, for archives, extracts it. The install
 * steps then inspect the folder again on a worker thread before calling Install, so changes made
 * during a long download are caught. SendRangeAsync issues ranged GET requests and follows
 * redirects itself, validating every URL it reaches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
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
        /// Returns the first non-redirect response for bytes from..to, both inclusive as HTTP
        /// ranges are; the caller owns and must dispose it. With an etag, If-Range tells the server
        /// to send the full entity instead of the range if it has changed.
        /// </summary>
        private async Task<HttpResponseMessage> SendRangeAsync(string url, long from, long to, string etag, CancellationToken token)
        {
            Uri uri = ValidateUrl(url);
            // Allows six requests: the first plus at most five followed redirects. If the sixth
            // response is also a redirect, the loop ends and the exception below is thrown.
            for (int redirect = 0; redirect < 6; redirect++)
            {
                // A fresh request is built for each hop because an HttpRequestMessage cannot be
                // sent twice.
                var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.UserAgent.ParseAdd("LanveTix/1.1");
                request.Headers.Range = new RangeHeaderValue(from, to);
                if (etag != null) request.Headers.IfRange = new RangeConditionHeaderValue(EntityTagHeaderValue.Parse(etag));
                HttpResponseMessage response;
                // ResponseHeadersRead returns as soon as headers arrive, leaving the body to be
                // streamed by the caller. On failure the request is disposed before rethrowing.
                try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false); }
                catch { request.Dispose(); throw; }
                // If the handler followed a redirect on its own, the final URI is still validated.
                if (response.RequestMessage != null) ValidateUrl(response.RequestMessage.RequestUri.AbsoluteUri);
                if (new[] { 301, 302, 303, 307, 308 }.Contains((int)response.StatusCode))
                {
                    Uri location = response.Headers.Location;
                    response.Dispose(); request.Dispose();
                    Need(location != null, "下載重新導向缺少網址。");
                    uri = ValidateUrl(new Uri(uri, location).AbsoluteUri);
                    continue;
                }
                request.Dispose();
                return response;
            }
            throw new IOException("下載重新導向次數過多。");
        }

        public async Task<PreparedPatch> ApplyPatchAsync(string selectedRoot, CancellationToken token)
        {
            // The first inspection fixes the patch to use; the second, after extraction, must
            // report the same version, so a folder that changed meanwhile is not patched.
            Inspection before = await InspectAsync(selectedRoot, token).ConfigureAwait(false);
            Need(!before.incomplete && before.patch != null, "此資料版本沒有可自動使用的升版補丁。請回官網下載對應版本的遊戲資料夾。");
            string file = await DownloadAsync(before.patch, token).ConfigureAwait(false);
            string directory = await ExtractArchiveAsync(before.patch, file, token).ConfigureAwait(false);
            Inspection current = await InspectAsync(selectedRoot, token).ConfigureAwait(false);
            Need(!current.incomplete && Same(current.version, before.version), "遊戲資料版本已變更，請重新檢查。");
            // Only prepares the patch; nothing here runs the executable or changes the game
            // folder.
            return new PreparedPatch { directory = directory, executablePath = SafePath(directory, before.patch.entryPoint), release = before.patch };
        }

        public async Task<InstallResult> RepairExecutableAsync(string root, CancellationToken token)
        {
            ReleaseCatalog value = Current();
            RequireCurrent(await InspectAsync(root, token).ConfigureAwait(false), false);
            // The executable is a single file, so it is installed straight from the download
            // without extraction.
            string file = await DownloadAsync(value.executable, token).ConfigureAwait(false);
            return await Task.Run(() =>
            {
                RequireCurrent(Inspect(root, token), false);
                return Install(root, "主程式", new[] { new FileSpec { path = "MapleStory.exe", bytes = value.executable.bytes, sha256 = value.executable.sha256 } }, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "MapleStory.exe", file } }, token);
            }, token).ConfigureAwait(false);
        }

        public async Task<InstallResult> InstallLauncherAsync(string root, CancellationToken token)
        {
            ReleaseCatalog value = Current();
            AssertFolderIdle(NormalizeRoot(root));
            Inspection before = await InspectAsync(root, token).ConfigureAwait(false);
            RequireCurrent(before, true);
            // When the launcher files already match, nothing is downloaded and every launcher file
            // is counted as unchanged.
            if (before.launcherMatches)
            {
                Inspection ready = await ConfirmReadyAsync(before.root, token).ConfigureAwait(false);
                Say("三個登入器檔案已完成校驗，略過下載與安裝。", 100);
                return new InstallResult { root = ready.root, launcherPath = ready.launcherPath, unchanged = value.launcher_v2.files.Count };
            }
            string file = await DownloadAsync(value.launcher_v2, token).ConfigureAwait(false);
            string directory = await ExtractArchiveAsync(value.launcher_v2, file, token).ConfigureAwait(false);
            return await Task.Run(() =>
            {
                RequireCurrent(Inspect(root, token), true);
                // Source paths are keyed by relative path ignoring case; ToDictionary throws if
                // two catalog entries differ only in case.
                var result = Install(root, "登入器", value.launcher_v2.files, value.launcher_v2.files.ToDictionary(f => f.path, f => SafePath(directory, f.path), StringComparer.OrdinalIgnoreCase), token);
                // The launcher path is resolved under the installed root, not the temporary
                // extraction folder.
                result.launcherPath = SafePath(result.root, value.launcher_v2.entryPoint);
                return result;
            }, token).ConfigureAwait(false);
        }

        public async Task<InstallResult> InstallLrpathAsync(string root, CancellationToken token)
        {
            ReleaseCatalog value = Current();
            string directory = await DownloadAndExtractAsync(value.lrpath, LrpathFolder, root, token).ConfigureAwait(false);
            return await Task.Run(() =>
            {
                Inspection current = Inspect(root, token);
                RequireCurrent(current, true);
                // The non-ASCII path check runs only here, after the download, as part of the
                // final check.
                Need(current.nonAsciiFolders.Count == 0, "遊戲資料夾路徑含有非英文字元，LRpath 無法使用。");
                return Install(root, LrpathFolder, value.lrpath.files, value.lrpath.files.ToDictionary(f => f.path, f => SafePath(directory, f.path), StringComparer.OrdinalIgnoreCase), token);
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks the folder as InstallLauncherAsync does before anything is downloaded, then
        /// returns the folder that the verified archive was extracted to. name only labels the
        /// part in messages.
        /// </summary>
        private async Task<string> DownloadAndExtractAsync(ArchiveArtifact artifact, string name, string root, CancellationToken token)
        {
            // A missing artifact fails before any folder check or network access.
            Need(artifact != null, "官網尚未提供 " + name + " 下載。");
            AssertFolderIdle(NormalizeRoot(root));
            RequireCurrent(await InspectAsync(root, token).ConfigureAwait(false), true);
            string file = await DownloadAsync(artifact, token).ConfigureAwait(false);
            return await ExtractArchiveAsync(artifact, file, token).ConfigureAwait(false);
        }
    }
}
