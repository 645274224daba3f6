/*
 * Simulates a release server and builds a matching release on disk for tests. FakeServer answers
 * HttpClient requests from a URL-to-bytes map with strong ETags, byte ranges and If-Range, and can
 * cut one response short. TestRelease derives every file from seeded random bytes, so the same
 * name always gives the same content within a run. It publishes the executable, zipped archives
 * and the serialized catalogue to the server, and writes game folders under a temp directory.
 * GuideCore instances are wired to that server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using LanveTix;

/// <summary>
/// An in-memory release server: files by URL, each with a strong ETag, answering Range and
/// If-Range. Override answers a request instead; CutAt sends only that many bytes of the next body
/// (with the full Content-Length) and then runs AfterCut.
/// </summary>
sealed class FakeServer : HttpMessageHandler
{
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Requests = new List<string>();
    public Func<HttpRequestMessage, HttpResponseMessage> Override = request => null;
    public int CutAt = -1;
    public Action AfterCut = () => { };

    /// <summary>
    /// Quoted first 16 lowercase hex digits of the SHA-256, so any change to a file's bytes changes
    /// its tag.
    /// </summary>
    public static string ETag(byte[] file) { return "\"" + TestRelease.Hash(file).Substring(0, 16) + "\""; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Every request is logged as its URL plus " from-to" when a range is asked. An open range
        // like "bytes=1000-" logs as "1000-".
        string url = request.RequestUri.AbsoluteUri;
        RangeItemHeaderValue range = request.Headers.Range == null ? null : request.Headers.Range.Ranges.First();
        lock (Requests) Requests.Add(url + (range == null ? "" : " " + range.From + "-" + range.To));
        // Override runs before the file lookup, so it can answer even for unknown URLs. Returning
        // null falls through to normal serving.
        HttpResponseMessage answer = Override(request);
        byte[] file;
        if (answer != null) return Task.FromResult(answer);
        if (!Files.TryGetValue(url, out file)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        string etag = ETag(file);
        // A range is honoured when no If-Range is sent or its tag matches the current file. A
        // stale tag yields a full 200 body, as a client resuming a changed file would get.
        bool partial = range != null && (request.Headers.IfRange == null || request.Headers.IfRange.EntityTag.Tag == etag);
        // Example: a 3000-byte file with Range 1000- and a matching If-Range gives from 1000, to
        // 2999. The body is 2000 bytes and Content-Range is 1000-2999/3000.
        long from = partial ? range.From.Value : 0, to = partial && range.To.HasValue ? range.To.Value : file.Length - 1;
        byte[] body = file.Skip((int)from).Take((int)(to - from + 1)).ToArray();
        var response = new HttpResponseMessage(partial ? HttpStatusCode.PartialContent : HttpStatusCode.OK);
        lock (Requests)
        {
            // The cut is one-shot: CutAt is reset under the lock, so only the next body longer
            // than CutAt is truncated. Content-Length below still states the full body length, so
            // the reader sees a premature end.
            if (CutAt >= 0 && CutAt < body.Length) { response.Content = new StreamContent(new CutStream(body.Take(CutAt).ToArray(), AfterCut)); CutAt = -1; }
            else response.Content = new ByteArrayContent(body);
        }
        response.Content.Headers.ContentLength = body.Length;
        response.Headers.ETag = new EntityTagHeaderValue(etag);
        if (partial) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, file.Length);
        return Task.FromResult(response);
    }

    /// <summary>
    /// Wraps the truncated bytes and signals AfterCut once reading hits the end of what was sent.
    /// </summary>
    sealed class CutStream : MemoryStream
    {
        readonly Action atEnd;
        public CutStream(byte[] data, Action atEnd) : base(data) { this.atEnd = atEnd; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = base.Read(buffer, offset, count);
            // Runs on every read that returns zero bytes, not only the first.
            if (n == 0) atEnd();
            return n;
        }
    }
}

/// <summary>
/// A small release in a temp folder: catalogue, executable, launcher, LRpath and patch archives
/// served by a FakeServer, and game folders of the old or current data version.
/// </summary>
sealed class TestRelease : IDisposable
{
    public const string Url = "https://game-portal.example/client-release.json";
    /// <summary>
    /// Files of the launcher archive; the first is also its entry point.
    /// </summary>
    public static readonly string[] LauncherNames = { "貓貓TMS登入器.exe", "HostShield.exe", "XCGUI.dll" };
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "lanvetix-" + Guid.NewGuid().ToString("N"));
    public readonly FakeServer Server = new FakeServer();
    public readonly ReleaseCatalog Catalog;
    public readonly byte[] Executable;
    public readonly Dictionary<string, byte[]> Launcher = new Dictionary<string, byte[]>();

    /// <summary>
    /// Seeded from the string's hash, so repeated calls with one seed give identical bytes. This is
    /// what lets Data, Game and the catalogue agree.
    /// </summary>
    public static byte[] Bytes(string seed, int size) { var data = new byte[size]; new Random(seed.GetHashCode()).NextBytes(data); return data; }
    /// <summary>
    /// Lowercase hex with no separators, the form stored in sha256 fields and used for ETags.
    /// </summary>
    public static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    public static FileSpec Spec(string path, byte[] data) { return new FileSpec { path = path, bytes = data.Length, sha256 = Hash(data) }; }

    /// <summary>Data files of a version: two fingerprints of its own and seven shared ones.</summary>
    public static Dictionary<string, byte[]> Data(string version)
    {
        // Base and Character are seeded with the version and so differ between versions. The seven
        // shared files are seeded by name only and are identical in every version.
        var files = new Dictionary<string, byte[]> { { "Data/Base.wz", Bytes("Base" + version, 3000) }, { "Data/Character.wz", Bytes("Character" + version, 2000) } };
        foreach (string name in new[] { "A", "B", "C", "D", "E", "F", "G" }) files["Data/" + name + ".wz"] = Bytes(name, 500);
        return files;
    }

    public TestRelease(int executableBytes = 50000)
    {
        Directory.CreateDirectory(Dir);
        Executable = Bytes("MapleStory.exe", executableBytes);
        foreach (string name in LauncherNames) Launcher[name] = Bytes(name, 4000);
        var lrpath = new Dictionary<string, byte[]> { { "LRpath/LRProc.exe", Bytes("LRProc", 3000) }, { "LRpath/LRHook.dll", Bytes("LRHook", 2000) } };
        // The patch ships the 2.0 versions of the two version-specific files plus its Patch.exe
        // entry point.
        var patchFiles = Data("2.0").Where(f => f.Key == "Data/Base.wz" || f.Key == "Data/Character.wz").ToDictionary(f => f.Key, f => f.Value);
        patchFiles["Patch.exe"] = Bytes("Patch.exe", 1000);
        var patch = new PatchRelease { fromVersion = "1.0", fromMajor = "1", toVersion = "2.0", toMajor = "2" };
        Catalog = new ReleaseCatalog
        {
            schemaVersion = 1, currentMajor = "2", currentVersion = "2.0",
            executable = Publish(new Artifact(), "https://download.game-portal.example/MapleStory.exe", Executable),
            launcher_v2 = Archive(new ArchiveArtifact(), "https://launcher.game-portal.example/launcher.zip", Launcher, "貓貓TMS登入器.exe"),
            lrpath = Archive(new ArchiveArtifact(), "https://launcher.game-portal.example/lrpath.zip", lrpath, "LRpath/LRProc.exe"),
            patches = new List<PatchRelease> { Archive(patch, "https://download.game-portal.example/patch.zip", patchFiles, "Patch.exe") },
            versions = new[] { "1.0", "2.0" }.Select(v => new VersionFingerprint
            {
                version = v, major = v.Substring(0, 1),
                files = Data(v).Where(f => f.Key == "Data/Base.wz" || f.Key == "Data/Character.wz").Select(f => Spec(f.Key, f.Value)).ToList(),
                requiredFiles = Data(v).Select(f => new RequiredFile { path = f.Key, bytes = f.Value.Length }).ToList()
            }).ToList()
        };
        // Publishes the catalogue last, after Publish has already registered every artifact URL
        // with the server.
        Serve(Catalog);
    }

    T Publish<T>(T item, string url, byte[] data) where T : Artifact
    {
        // fileName is the last URL segment, e.g. "patch.zip".
        item.url = url; item.bytes = data.Length; item.sha256 = Hash(data); item.fileName = url.Substring(url.LastIndexOf('/') + 1);
        Server.Files[url] = data;
        return item;
    }

    public static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        using (var stream = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal
            // writes the central directory, so ToArray must come after it.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var file in files) using (var entry = zip.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
            return stream.ToArray();
        }
    }

    T Archive<T>(T item, string url, Dictionary<string, byte[]> files, string entryPoint) where T : ArchiveArtifact
    {
        // Specs describe the unzipped entries. Publish then records size and hash of the zip
        // itself.
        item.files = files.Select(f => Spec(f.Key, f.Value)).ToList(); item.entryPoint = entryPoint; item.zipEncoding = "utf-8";
        return Publish(item, url, Zip(files));
    }

    /// <summary>
    /// Replaces whatever is served at the catalogue URL, so tests can serve altered or malformed
    /// catalogues.
    /// </summary>
    public void Serve(object catalog) { Server.Files[Url] = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(catalog)); }

    /// <summary>A game folder of the version, with an outdated MapleStory.exe, plus any extra files.</summary>
    public string Game(string relative, string version, params KeyValuePair<string, byte[]>[] extra)
    {
        string root = Path.Combine(Dir, relative);
        // Extras are written after the data files and the 700-byte stale executable. An extra with
        // the same path therefore overwrites them, as ReadyGame does for the executable.
        foreach (var file in Data(version).Concat(new[] { new KeyValuePair<string, byte[]>("MapleStory.exe", Bytes("old exe", 700)) }).Concat(extra))
        {
            string path = Path.Combine(root, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, file.Value);
        }
        return root;
    }

    /// <summary>A current game folder whose executable and launcher already match the release.</summary>
    public string ReadyGame(string relative)
    {
        return Game(relative, "2.0", Launcher.Concat(new[] { new KeyValuePair<string, byte[]>("MapleStory.exe", Executable) }).ToArray());
    }

    public GuideCore Core()
    {
        // Each core gets its own HttpClient over the shared FakeServer and caches under the
        // release's temp folder.
        var core = new GuideCore(Url, Path.Combine(Dir, "cache"), new HttpClient(Server));
        // Replaces the idle check with a no-op and removes the wait between retries.
        core.AssertFolderIdle = root => { };
        core.RetryDelayMilliseconds = 0;
        return core;
    }

    public async Task<GuideCore> LoadedCore()
    {
        var core = Core();
        await core.LoadCatalogAsync(CancellationToken.None);
        return core;
    }

    /// <summary>
    /// IOException is swallowed, so a file still held open only leaves the temp folder behind.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}
