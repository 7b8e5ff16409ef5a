/*
 * Keeps a JSON record, per install folder, of where each downloaded file stands, so a later run
 * can resume a partial download or skip re-hashing a finished one. A partial entry holds the
 * source name and strong ETag needed to resume, and a verified entry holds the path, MD5, length
 * and last-write ticks recorded after a successful check. Load reads the record and falls back to
 * an empty one on any read or parse failure. Every change to the shared dictionary happens under
 * one lock and rewrites the whole file through SaveLocked. Recording either kind of state clears
 * the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SoltaLor.Services;

internal sealed class InstallDownloadLedger {
    internal const string FileName = "download-state.json";

    private readonly string _installPath;
    private readonly string _ledgerPath;
    private readonly LedgerData _data;
    /// <summary>
    /// Guards _data. Saves run while it is held, so two writers cannot interleave their rewrites of
    /// the ledger file.
    /// </summary>
    private readonly object _gate = new();

    private InstallDownloadLedger(string installPath, string ledgerPath, LedgerData data) {
        _installPath = installPath;
        _ledgerPath = ledgerPath;
        _data = data;
    }

    /// <summary>
    /// For an install path C:\Games\X this gives C:\Games\X\.installer-cache\download-state.json.
    /// </summary>
    internal static string GetPath(string installPath)
        => Path.Combine(installPath, ".installer-cache", FileName);

    internal static InstallDownloadLedger Load(string installPath) {
        var ledgerPath = GetPath(installPath);
        LedgerData? data = null;
        try {
            // The path check runs before any read, and if it throws, the catch below treats it
            // like an unreadable file and starts empty.
            InstallPathSafety.EnsureSafePathForMutation(installPath, ledgerPath);
            if (File.Exists(ledgerPath))
                data = JsonConvert.DeserializeObject<LedgerData>(File.ReadAllText(ledgerPath));
        } catch (Exception ex) {
            Console.WriteLine($"[GameInstall] Download state could not be read and is rebuilt: {ex.Message}");
            data = null;
        }

        // A JSON null or a missing file leaves data null, and a record without a Files property
        // leaves Files null because its initializer is null!.
        data ??= new LedgerData();
        data.Files ??= new Dictionary<string, FileState>(StringComparer.OrdinalIgnoreCase);
        // Copying into a case-insensitive dictionary makes "Data.pak" and "data.pak" one entry; if
        // a loaded file holds both, the ledger is rebuilt empty.
        try {
            // Newtonsoft fills Files with a default, case-sensitive dictionary, so only this copy
            // applies case-insensitive lookups to loaded entries.
            data.Files = new Dictionary<string, FileState>(data.Files, StringComparer.OrdinalIgnoreCase);
        } catch (ArgumentException ex) {
            Console.WriteLine($"[GameInstall] Download state could not be read and is rebuilt: {ex.Message}");
            data.Files = new Dictionary<string, FileState>(StringComparer.OrdinalIgnoreCase);
        }
        return new InstallDownloadLedger(installPath, ledgerPath, data);
    }

    /// <summary>
    /// Failures are only logged, so a caller never sees an exception from a stale or unsafe ledger
    /// path.
    /// </summary>
    internal static void Delete(string installPath) {
        var ledgerPath = GetPath(installPath);
        try {
            InstallPathSafety.EnsureSafePathForMutation(installPath, ledgerPath);
            if (File.Exists(ledgerPath)) File.Delete(ledgerPath);
        } catch (Exception ex) {
            Console.WriteLine($"[GameInstall] Download state could not be removed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true only when a non-blank source name is stored, and the ETag handed back with it
    /// may still be null.
    /// </summary>
    internal bool TryGetPartialValidator(string fileName, out string? sourceName, out string? strongETag) {
        lock (_gate) {
            if (_data.Files.TryGetValue(fileName, out var state)
                && !string.IsNullOrWhiteSpace(state.PartialSourceName)) {
                sourceName = state.PartialSourceName;
                strongETag = state.PartialStrongETag;
                return true;
            }
        }
        sourceName = null;
        strongETag = null;
        return false;
    }

    internal void RecordPartialValidator(string fileName, string sourceName, string strongETag) {
        lock (_gate) {
            var state = GetOrAdd(fileName);
            // When both values already match, the method returns without writing, so repeated
            // calls during one download do not rewrite the file.
            if (string.Equals(state.PartialSourceName, sourceName, StringComparison.Ordinal)
                && string.Equals(state.PartialStrongETag, strongETag, StringComparison.Ordinal))
                return;

            state.PartialSourceName = sourceName;
            state.PartialStrongETag = strongETag;
            // New validator values mean the bytes on disk come from another source, so the old MD5
            // no longer holds, and IsVerified fails while it is null.
            state.VerifiedMd5 = null;
            SaveLocked();
        }
    }

    /// <summary>
    /// The file is saved only when a validator was actually present to clear.
    /// </summary>
    internal void ClearPartialValidator(string fileName) {
        lock (_gate) {
            if (_data.Files.TryGetValue(fileName, out var state)
                && (state.PartialSourceName != null || state.PartialStrongETag != null)) {
                state.PartialSourceName = null;
                state.PartialStrongETag = null;
                SaveLocked();
            }
        }
    }

    /// <summary>
    /// The stamp is read outside the lock, and all four stored values must match. For example, a
    /// file rewritten at the same length but with a newer write time returns false, so the caller
    /// has to hash it again.
    /// </summary>
    internal bool IsVerified(string fileName, string path, string expectedMd5) {
        if (!TryReadFileStamp(path, out var length, out var lastWriteUtcTicks))
            return false;

        lock (_gate) {
            return _data.Files.TryGetValue(fileName, out var state)
                && !string.IsNullOrWhiteSpace(state.VerifiedMd5)
                && string.Equals(state.VerifiedMd5, expectedMd5, StringComparison.OrdinalIgnoreCase)
                && string.Equals(state.VerifiedPath, path, StringComparison.OrdinalIgnoreCase)
                && state.VerifiedLength == length
                && state.VerifiedLastWriteUtcTicks == lastWriteUtcTicks;
        }
    }

    internal void RecordVerified(string fileName, string path, string md5) {
        // Flushing first makes the recorded length and write time match what is on disk. If either
        // the flush or the stamp read fails, nothing is recorded and the file is checked again
        // next time.
        if (!TryFlushToDisk(path) || !TryReadFileStamp(path, out var length, out var lastWriteUtcTicks))
            return;

        lock (_gate) {
            var state = GetOrAdd(fileName);
            state.VerifiedPath = path;
            state.VerifiedMd5 = md5;
            state.VerifiedLength = length;
            state.VerifiedLastWriteUtcTicks = lastWriteUtcTicks;
            // A verified file no longer needs resume data.
            state.PartialSourceName = null;
            state.PartialStrongETag = null;
            SaveLocked();
        }
    }

    /// <summary>
    /// Callers must already hold _gate, because the dictionary is not thread-safe.
    /// </summary>
    private FileState GetOrAdd(string fileName) {
        if (!_data.Files.TryGetValue(fileName, out var state)) {
            state = new FileState();
            _data.Files[fileName] = state;
        }
        return state;
    }

    /// <summary>
    /// Must be called with _gate held. A failed save is only logged, so the in-memory state stays
    /// ahead of the file until the next successful save.
    /// </summary>
    private void SaveLocked() {
        try {
            // The ledger path always has a parent folder because GetPath builds it under
            // .installer-cache.
            Directory.CreateDirectory(Path.GetDirectoryName(_ledgerPath)!);
            DurableFile.WriteAllText(_ledgerPath, JsonConvert.SerializeObject(_data, Formatting.Indented),
                path => InstallPathSafety.EnsureSafePathForMutation(_installPath, path));
        } catch (Exception ex) {
            Console.WriteLine($"[GameInstall] Download state could not be saved: {ex.Message}");
        }
    }

    private static bool TryFlushToDisk(string path) {
        try {
            // FileMode.Open fails for a missing file. Sharing read, write and delete lets the
            // flush succeed while other handles to the file stay open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            stream.Flush(flushToDisk: true);
            return true;
        } catch (Exception ex) {
            Console.WriteLine($"[GameInstall] '{Path.GetFileName(path)}' could not be flushed to disk and is checked again next time: {ex.Message}");
            return false;
        }
    }

    private static bool TryReadFileStamp(string path, out long length, out long lastWriteUtcTicks) {
        try {
            var info = new FileInfo(path);
            if (info.Exists) {
                length = info.Length;
                lastWriteUtcTicks = info.LastWriteTimeUtc.Ticks;
                return true;
            }
        } catch (Exception) {
            // Missing or unreadable files have no trusted stamp.
        }
        // These zeros are only placeholders. Callers use the stamp only when the method returns
        // true.
        length = 0L;
        lastWriteUtcTicks = 0L;
        return false;
    }

    private sealed class LedgerData {
        public Dictionary<string, FileState> Files { get; set; } = null!;

        public int SchemaVersion { get; set; } = 1;
    }

    private sealed class FileState {
        public string? PartialSourceName { get; set; }

        public string? PartialStrongETag { get; set; }

        public string? VerifiedPath { get; set; }

        public string? VerifiedMd5 { get; set; }

        public long VerifiedLength { get; set; }

        public long VerifiedLastWriteUtcTicks { get; set; }
    }
}
