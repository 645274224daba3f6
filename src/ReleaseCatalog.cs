/*
 * Defines plain data shapes for a release catalog and for the records kept around it. An Artifact
 * carries a download URL, a byte size and a SHA-256 value. ArchiveArtifact adds a file list, an
 * entry point and a zip encoding. PatchRelease adds from and to versions and majors, so a patch is
 * itself a downloadable archive. VersionFingerprint describes a version by its files. Inspection,
 * InstallResult, PreparedPatch and the journal types have no logic of their own and only hold
 * state that other code fills in.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace LanveTix {
    /// <summary>
    /// With JavaScriptSerializer, public member names become the JSON keys, so renaming a field in
    /// any of these classes changes the format that is read or written.
    /// </summary>
    public class FileSpec {
        public string path;
        public long bytes;
        public string sha256;
        public bool preserveExisting;
    }

    public class RequiredFile {
        public string path;
        public long bytes;
    }

    public class Artifact {
        public string url;
        public long bytes;
        public string sha256;
        public string fileName;
    }

    public class ArchiveArtifact : Artifact {
        /// <summary>
        /// Unlike the lists in Inspection, this list has no initializer, so it stays null unless
        /// something assigns it.
        /// </summary>
        public List<FileSpec> files;
        public string entryPoint;
        public string zipEncoding;
    }

    public class PatchRelease : ArchiveArtifact {
        public string fromVersion;
        public string toVersion;
        public string fromMajor;
        public string toMajor;
    }

    public class VersionFingerprint {
        public string version;
        public string major;
        public List<FileSpec> files;
        public List<RequiredFile> requiredFiles;
    }

    public class ReleaseCatalog {
        public int schemaVersion;
        public string currentMajor;
        public string currentVersion;
        public Artifact executable;
        public ArchiveArtifact launcher;
        public ArchiveArtifact launcher_v2;
        public List<PatchRelease> patches;
        public List<VersionFingerprint> versions;
        public ArchiveArtifact lrpath;
    }

    public class Inspection {
        public string root;
        public string version;
        public string major;
        public bool IsCurrentMajor { get; internal set; }
        /// <summary>
        /// These three lists start empty, so entries can be added without a null check, and an
        /// Inspection that finds nothing still holds empty lists rather than null.
        /// </summary>
        public List<string> nonAsciiFolders = new List<string>();
        public List<string> warnings = new List<string>();
        public List<string> duplicateNames = new List<string>();
        public bool incomplete;
        public bool executableMatches;
        public bool launcherMatches;
        public string launcherPath;
        public bool executableExists;
        public string executableVersion;
        public bool launcherInstalled;
        public bool lrpathAvailable;
        public bool lrpathInstalled;
        public bool lrpathMatches;
        public PatchRelease patch;
    }

    public class PreparedPatch {
        public string directory;
        public string executablePath;
        public PatchRelease release;
    }

    public class InstallResult {
        public string root;
        public string backupDirectory;
        public string launcherPath;
        public int installed;
        public int unchanged;
    }

    sealed class PartialDownload {
        public string url;
        public string sha256;
        public long bytes;
        public string etag;
        public int format;
        public int chunk;
        public string done;
    }
    sealed class InstallEntry {
        public string path;
        public long bytes;
        public string sha256;
        public bool hadOriginal;
        public long originalBytes;
        public string originalSha256;
        public bool applied;
    }
    sealed class InstallJournal {
        public string root;
        public string operation;
        public string startedUtc;
        public string state;
        public string backupRelative;
        public List<InstallEntry> files;
    }

    sealed class PatchJournalEntry {
        /// <summary>
        /// These two journal types use auto-properties instead of fields, and JavaScriptSerializer
        /// reads and writes both, so the JSON key names are the same either way.
        /// </summary>
        public string path {get;set;} public bool applied {get;set;} public bool skipped {get;set;} }
    sealed class PatchJournal { public string root {get;set;} public string manifestHash {get;set;} public bool complete {get;set;} public bool rollbackStarted {get;set;} public List<PatchJournalEntry> entries {get;set;} }
}
