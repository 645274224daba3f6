/*
 * Validates a downloaded release catalogue and gives the helpers that locate, check and describe a
 * local game folder. Every relative path goes through ValidateRelative, SafePath and RejectLinks,
 * which reject paths that leave the chosen root or pass through a reparse point. Current throws
 * until the catalog field holds a value, and it revalidates the catalogue on every call. Its HTTP
 * client is either built by the constructor and disposed with this object, or supplied by the
 * caller and left open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace LanveTix {
public sealed partial class GuideCore : IDisposable {
 readonly string releaseUrl, cacheRoot;
 readonly HttpClient http;
 /// <summary>
 /// True only when the constructor built the client itself, so Dispose leaves a caller-supplied
 /// client open.
 /// </summary>
 readonly bool ownsHttp;
 /// <summary>
 /// MaxJsonLength is MaxCatalogBytes (2,097,152 characters), and
 /// RecursionLimit bounds nesting depth in the catalogue.
 /// </summary>
 readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=MaxCatalogBytes,RecursionLimit=64};
 /// <summary>
 /// Current throws InvalidOperationException while this is null.
 /// </summary>
 ReleaseCatalog catalog;
 public ReleaseCatalog Catalog{get{return catalog;}}
 /// <summary>
 /// Defaults to an empty delegate so Say can call it without a null check.
 /// </summary>
 public Action<string,int> Progress=delegate{};
 public Action<string> AssertFolderIdle=DefaultAssertFolderIdle;
 public string LogDirectory;
 public const string LrpathFolder="LRpath";
 public int RetryDelayMilliseconds=1000,MaxParallel=4,ChunkBytes=8<<20,StallSeconds=45,GiveUpSeconds=180,MaxFailuresWithoutProgress=12;
 public long SegmentThreshold=16L<<20;
 /// <summary>
 /// MaxArtifactBytes is 8,589,934,592 bytes. ValidateRelative rejects any path whose first segment
 /// starts with WorkPrefix, in any letter case.
 /// </summary>
 const long MaxArtifactBytes=8L<<30; const int MaxCatalogBytes=2<<20; const string WorkPrefix=".lanvetix-";
 public GuideCore(string releaseUrl,string cacheRoot):this(releaseUrl,cacheRoot,null){}
 /// <summary>
 /// The cache root is made absolute and its existing ancestors are checked for reparse points
 /// before Directory.CreateDirectory runs.
 /// </summary>
 public GuideCore(string releaseUrl,string cacheRoot,HttpClient testClient){this.releaseUrl=ValidateUrl(releaseUrl).AbsoluteUri; this.cacheRoot=Path.GetFullPath(cacheRoot); RejectLinks(this.cacheRoot); Directory.CreateDirectory(this.cacheRoot);
  // A self-built client follows no redirects, does no decompression and times out after 60
  // seconds. The TLS 1.2 flag and the connection limit of at least 16 are process-wide
  // ServicePointManager settings, so they affect every connection in the process.
  if(testClient==null){ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12; http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None});http.Timeout=TimeSpan.FromSeconds(60);ownsHttp=true; if(ServicePointManager.DefaultConnectionLimit<16)ServicePointManager.DefaultConnectionLimit=16;}else{http=testClient;ownsHttp=false;}
  // Logs sit beside the cache root, so C:\Tools\cache gives C:\Tools\logs. For a drive root
  // GetDirectoryName returns null, and the cache root itself is used.
  LogDirectory=Path.Combine(Path.GetDirectoryName(this.cacheRoot)??this.cacheRoot,"logs");
  CleanupOldLogs();}
 /// <summary>
 /// Say clamps the percent, so -5 is reported as 0 and 130 as 100. Hex gives lowercase digits
 /// without dashes, so {0xAB,0x01} becomes "ab01".
 /// </summary>
 public void Dispose(){if(ownsHttp)http.Dispose();} void Say(string text,int percent){Progress(text,Math.Max(0,Math.Min(100,percent)));} static bool Same(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);} static string Hex(byte[] data){return BitConverter.ToString(data).Replace("-","").ToLowerInvariant();}
 public static string Sha256Bytes(byte[] data){using(SHA256 h=SHA256.Create())return Hex(h.ComputeHash(data));}
 public static string Sha256(string path){RejectLinks(path);using(FileStream s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(SHA256 h=SHA256.Create())return Hex(h.ComputeHash(s));}
 /// <summary>
 /// Matches compares length before hashing, and &amp;&amp; skips the hash when the file is missing
 /// or the size differs. HashValue accepts exactly 64 hex digits in either case.
 /// </summary>
 static bool Matches(string path,long bytes,string hash){return File.Exists(path) && new FileInfo(path).Length==bytes && Same(Sha256(path),hash);} static void Need(bool condition,string message){if(!condition)throw new InvalidDataException(message);} static void HashValue(string value){Need(value!=null&&value.Length==64&&value.All(Uri.IsHexDigit),"版本資料的校驗值不完整。");}
 /// <summary>
 /// An https URL on any port other than 443 fails, as does one with user info or a fragment. The
 /// host must equal one of the three listed names, compared without regard to case.
 /// </summary>
 public static Uri ValidateUrl(string value){Uri uri;Need(Uri.TryCreate(value,UriKind.Absolute,out uri),"下載網址不正確。");Need(uri.Scheme==Uri.UriSchemeHttps && uri.Port==443 && String.IsNullOrEmpty(uri.UserInfo) && String.IsNullOrEmpty(uri.Fragment),"只接受官網的安全下載網址。");Need(new string[]{"game-portal.example","download.game-portal.example","launcher.game-portal.example"}.Any(h=>Same(uri.DnsSafeHost,h)),"下載網址不屬於已確認的官方載點。");return uri;}
 /// <summary>
 /// A colon is rejected anywhere, which also excludes drive-relative forms. Empty segments fail, so
 /// "a//b" and a trailing slash fail too. Device names are matched on the text before the first
 /// dot, so "con.txt" and "COM0" both fail.
 /// </summary>
 public static void ValidateRelative(string relative){Need(!string.IsNullOrWhiteSpace(relative)&&!Path.IsPathRooted(relative)&&!relative.Contains(":"),"檔案路徑不安全。");string[] parts=relative.Replace('\\','/').Split('/');foreach(string part in parts){Need(part.Length>0&&part!="."&&part!=".."&&!part.EndsWith(".")&&!part.EndsWith(" ")&&part.IndexOfAny(Path.GetInvalidFileNameChars())<0,"檔案路徑不安全。");string upper=part.Split('.')[0].ToUpperInvariant();Need(!(upper=="CON"||upper=="PRN"||upper=="AUX"||upper=="NUL"||(upper.Length==4&&upper.StartsWith("COM")&&char.IsDigit(upper[3]))||(upper.Length==4&&upper.StartsWith("LPT")&&char.IsDigit(upper[3]))),"檔案名稱不安全。");}Need(!parts[0].StartsWith(WorkPrefix,StringComparison.OrdinalIgnoreCase),"檔案路徑與復原資料衝突。");}
 /// <summary>
 /// Walks from the full path up to its root and checks the attributes of each component that
 /// exists. Components that do not exist yet are skipped.
 /// </summary>
 public static void RejectLinks(string path){for(string item=Path.GetFullPath(path);!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item)){if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException("請使用實際資料夾，不可使用連結或接合點："+item);if(item==Path.GetPathRoot(item))break;}}
 /// <summary>
 /// Trailing separators are trimmed, so "D:\Game\" becomes "D:\Game". A UNC path fails, and so does
 /// a bare drive root such as "D:\".
 /// </summary>
 public static string NormalizeRoot(string root){string full=Path.GetFullPath(root).TrimEnd('\\','/');Need(Directory.Exists(full)&&!full.StartsWith("\\\\")&&!Same(full,Path.GetPathRoot(full).TrimEnd('\\','/')),"請選擇解壓縮後的本機遊戲資料夾。");RejectLinks(full);return full;}
 /// <summary>
 /// The separator is appended to the root before the prefix test, so C:\Game2\x is not accepted
 /// under the root C:\Game.
 /// </summary>
 public static string SafePath(string root,string relative){ValidateRelative(relative);string path=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));Need(path.StartsWith(Path.GetFullPath(root).TrimEnd('\\','/')+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"檔案路徑超出指定資料夾。");RejectLinks(path);return path;}
 /// <summary>
 /// fileName must be a single segment, and the size must be between 1 byte and 8 GiB.
 /// </summary>
 static void ValidateArtifact(Artifact item){Need(item!=null,"版本資料缺少下載項目。");ValidateUrl(item.url);HashValue(item.sha256);ValidateRelative(item.fileName);Need(item.fileName.IndexOfAny(new char[]{'/','\\'})<0 && item.bytes>0 && item.bytes<=MaxArtifactBytes,"下載項目的檔名或大小不正確。");}
 /// <summary>
 /// Duplicates are found after slash normalisation and without regard to case, so "Data\a" and
 /// "data/A" collide. The running total uses checked, so an overflow throws OverflowException
 /// rather than InvalidDataException. First cannot fail, because the entry point was already found
 /// in seen.
 /// </summary>
 static void ValidateArchive(ArchiveArtifact item){ValidateArtifact(item);Need(item.fileName.EndsWith(".zip",StringComparison.OrdinalIgnoreCase),"安裝套件必須是 ZIP。");Need(String.IsNullOrEmpty(item.zipEncoding) || Same(item.zipEncoding,"utf-8") || Same(item.zipEncoding,"gbk"),"無法識別壓縮檔檔名編碼。");Need(item.files!=null && item.files.Count>0 && item.files.Count<=4000,"安裝套件清單不完整。");ValidateRelative(item.entryPoint);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;foreach(var f in item.files){ValidateRelative(f.path);HashValue(f.sha256);Need(seen.Add(f.path.Replace('\\','/')) && f.bytes>=0 && f.bytes<=MaxArtifactBytes,"安裝套件內有重複或不正確檔案。");total=checked(total+f.bytes);}Need(total<=MaxArtifactBytes && seen.Contains(item.entryPoint.Replace('\\','/')) && item.entryPoint.EndsWith(".exe",StringComparison.OrdinalIgnoreCase),"安裝套件大小或啟動檔不正確。");Need(!item.files.First(f=>Same(f.path.Replace('\\','/'),item.entryPoint.Replace('\\','/'))).preserveExisting,"啟動檔不可略過版本更新。");}
 /// <summary>
 /// Duplicates were already rejected and the count must be three, so the list holds exactly the
 /// three expected names. Each name must also sit at the root, since paths are compared as written.
 /// </summary>
 static void ValidateLauncher(ArchiveArtifact item){ValidateArchive(item);var expected=new HashSet<string>(new [] {"貓貓TMS登入器.exe","HostShield.exe","XCGUI.dll"},StringComparer.OrdinalIgnoreCase);Need(item.files.Count==expected.Count && Same(item.entryPoint,"貓貓TMS登入器.exe") && item.files.All(f=>expected.Contains(f.path) && !f.preserveExisting),"新版登入器清單必須包含三個完整校驗的正式檔案。");}
 static string LauncherVerificationMessage(string path){return "登入器檔案遺失或校驗不符："+path+"。檔案可能被防毒軟體隔離（例如 HostShield.exe）。請把遊戲資料夾加入 Windows Defender 排除項目後重試。工具不會自動變更防毒設定。";}
 /// <summary>
 /// Returns false at the first missing or mismatched file. Cancellation is checked before each
 /// file.
 /// </summary>
 static bool LauncherFilesMatch(string root,ArchiveArtifact item,CancellationToken token){foreach(FileSpec f in item.files){token.ThrowIfCancellationRequested();if(!Matches(SafePath(root,f.path),f.bytes,f.sha256))return false;}return true;}
 /// <summary>
 /// Unlike LauncherFilesMatch, this throws on the first bad file, with a message that names that
 /// file.
 /// </summary>
 static void VerifyLauncherFiles(string root,ArchiveArtifact item,CancellationToken token){foreach(FileSpec f in item.files){token.ThrowIfCancellationRequested();Need(Matches(SafePath(root,f.path),f.bytes,f.sha256),LauncherVerificationMessage(f.path));}}
 /// <summary>
 /// Reads launcher_v2.files without a null check, so this depends on ValidateCatalog calling
 /// ValidateLauncher first. Every LRpath file must sit under LRpath/, and none may share a path
 /// with a launcher file.
 /// </summary>
 static void ValidateLrpath(ReleaseCatalog value){if(value.lrpath==null)return;ValidateArchive(value.lrpath);foreach(FileSpec f in value.lrpath.files)Need(f.path.Replace('\\','/').StartsWith(LrpathFolder+"/",StringComparison.OrdinalIgnoreCase),"LRpath 套件的檔案必須位於 LRpath 資料夾內。");var launcherPaths=new HashSet<string>(value.launcher_v2.files.Select(f=>f.path.Replace('\\','/')),StringComparer.OrdinalIgnoreCase);Need(!value.lrpath.files.Any(f=>launcherPaths.Contains(f.path.Replace('\\','/'))),"LRpath 套件與登入器檔案重複。");}
 /// <summary>
 /// Besides checking the catalogue, this replaces a null patches list with an empty one.
 /// Fingerprint files must lie under Data/ and be 1 byte to 32 MiB, with 2 to 64 per version. Each
 /// patch needs a unique fromVersion that is listed with a matching major, and it must target the
 /// current version.
 /// </summary>
 public static void ValidateCatalog(ReleaseCatalog value){Need(value!=null&&value.schemaVersion==1&&!string.IsNullOrWhiteSpace(value.currentMajor)&&!string.IsNullOrWhiteSpace(value.currentVersion),"無法識別官網版本資料。");ValidateArtifact(value.executable);Need(Same(value.executable.fileName,"MapleStory.exe"),"主程式檔名不正確。");ValidateLauncher(value.launcher_v2);ValidateLrpath(value);Need(value.versions!=null&&value.versions.Count>0&&value.versions.Count<=16,"缺少遊戲版本辨識資料。");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var v in value.versions){Need(!string.IsNullOrWhiteSpace(v.version)&&!string.IsNullOrWhiteSpace(v.major)&&seen.Add(v.version),"遊戲版本清單不正確。");Need(v.files!=null&&v.files.Count>=2&&v.files.Count<=64 && v.requiredFiles!=null && v.requiredFiles.Count>0 && v.requiredFiles.Count<=5000,"版本辨識檔案不完整。");var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in v.files){ValidateRelative(f.path);HashValue(f.sha256);Need(f.path.Replace('\\','/').StartsWith("Data/",StringComparison.OrdinalIgnoreCase) && f.bytes>0 && f.bytes<=32L<<20 && paths.Add(f.path.Replace('\\','/')),"版本辨識必須使用原生資料檔。");}paths.Clear();foreach(var f in v.requiredFiles){ValidateRelative(f.path);Need(f.bytes>=0 && f.bytes<=150L<<30 && paths.Add(f.path.Replace('\\','/')) && !Same(f.path,"MapleStory.exe") && !Same(f.path,"MachineIdLib.dll"),"版本完整性清單不正確。");}}Need(value.versions.Any(v=>Same(v.major,value.currentMajor)),"目前版本不在遊戲辨識清單中。");if(value.patches==null)value.patches=new List<PatchRelease>();Need(value.patches.Count<=16,"升版清單過大。");var fromVersions=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var patch in value.patches){ValidateArchive(patch);Need(fromVersions.Add(patch.fromVersion) && value.versions.Any(v=>Same(v.version,patch.fromVersion)&&Same(v.major,patch.fromMajor)) && Same(patch.toMajor,value.currentMajor)&&Same(patch.toVersion,value.currentVersion),"升版方向與目前版本不一致。");}}
 /// <summary>
 /// With offset 0 no Range header is sent, and otherwise the range is open-ended from the offset.
 /// If-Range makes a server whose ETag changed send the whole body. ResponseHeadersRead returns
 /// before the body is read.
 /// </summary>
 async Task<HttpResponseMessage> SendAsync(string url,long offset,string etag,CancellationToken token){HttpRequestMessage req=new HttpRequestMessage(HttpMethod.Get,url);if(offset>0)req.Headers.Range=new RangeHeaderValue(offset,null);if(!String.IsNullOrWhiteSpace(etag))req.Headers.TryAddWithoutValidation("If-Range",etag);return await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,token);}
 ReleaseCatalog Current(){if(catalog==null)throw new InvalidOperationException("請先讀取官網版本資料。");ValidateCatalog(catalog);return catalog;}
 /// <summary>
 /// Keeps distinct folder names in the order first seen, so "C:\Jeux\Café\Café" gives ["Café"].
 /// </summary>
 public static List<string> NonAsciiFolders(string path){var result=new List<string>();if(String.IsNullOrEmpty(path))return result;foreach(string folder in path.Split(new []{'\\','/'},StringSplitOptions.RemoveEmptyEntries))if(folder.Any(c=>c>127)&&!result.Contains(folder))result.Add(folder);return result;}
 [DllImport("kernel32.dll")] static extern uint GetACP();
 /// <summary>
 /// Falls back to Encoding.Default.CodePage if the native call throws, and returns 0 if that fails
 /// too.
 /// </summary>
 public static int SystemAnsiCodePage(){try{return (int)GetACP();}catch(Exception){try{return Encoding.Default.CodePage;}catch(Exception){return 0;}}}
 /// <summary>
 /// Any code page but 950 needs the emulator, including the fallback value 0.
 /// </summary>
 public static bool NeedsLocaleEmulator(int codePage){return codePage!=950;}
 public static string CodePageName(int codePage){switch(codePage){case 950:return "繁體中文";case 936:return "簡體中文";case 932:return "日文";case 949:return "韓文";case 874:return "泰文";case 1252:return "英文／西歐語系";case 1258:return "越南文";case 65001:return "UTF-8（Beta）";default:return"代碼頁 "+codePage;}}
 [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder path,ref int size);
 [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
 /// <summary>
 /// A minor part of 250 with build 3 gives "250.3", and with build 0 it gives "250". A missing
 /// file, a minor part below 100 or any exception gives null.
 /// </summary>
 public static string ReadExecutableVersion(string path){try{if(String.IsNullOrEmpty(path)||!File.Exists(path))return null;FileVersionInfo info=FileVersionInfo.GetVersionInfo(path);if(info.FileMinorPart<100)return null;return info.FileBuildPart>0?info.FileMinorPart+"."+info.FileBuildPart:info.FileMinorPart.ToString();}catch(Exception){return null;}}
 /// <summary>
 /// A selection that already has a Data folder comes back unchanged. Otherwise only children, and
 /// the children of non-matching children, are searched. Zero or several matches leave the
 /// selection unchanged and adjusted false.
 /// </summary>
 public static string ResolveGameFolder(string selected,out bool adjusted){adjusted=false;if(String.IsNullOrEmpty(selected)||!Directory.Exists(selected)||Directory.Exists(Path.Combine(selected,"Data")))return selected;List<string> matches=new List<string>();foreach(string child in SafeSubdirectories(selected)){if(LooksLikeGameFolder(child))matches.Add(child);else{foreach(string grandChild in SafeSubdirectories(child))if(LooksLikeGameFolder(grandChild))matches.Add(grandChild);if(matches.Count>1)break;}}if(matches.Count!=1)return selected;adjusted=true;return matches[0];}
 /// <summary>
 /// Tests the start folder and up to seven ancestors, and stops at a root. Any exception gives
 /// null.
 /// </summary>
 public static string FindEnclosingGameFolder(string directory){try{string current=String.IsNullOrEmpty(directory)?null:Path.GetFullPath(directory).TrimEnd('\\','/');for(int depth=0;current!=null&&depth<8;depth++){if(LooksLikeGameFolder(current))return current;string parent=Path.GetDirectoryName(current);if(String.IsNullOrEmpty(parent)||parent==current)break;current=parent;}}catch(Exception){}return null;}
 /// <summary>
 /// A Data folder alone is not enough; the executable or Data.wz must also be present.
 /// </summary>
 static bool LooksLikeGameFolder(string d){return Directory.Exists(Path.Combine(d,"Data"))&&(File.Exists(Path.Combine(d,"MapleStory.exe"))||File.Exists(Path.Combine(d,"Data.wz")));}
 /// <summary>
 /// Because the token also goes to Task.Run, an already-cancelled token cancels the task before
 /// Inspect runs.
 /// </summary>
 public Task<Inspection> InspectAsync(string root,CancellationToken token){return Task.Run(()=>Inspect(root,token),token);}
}}
