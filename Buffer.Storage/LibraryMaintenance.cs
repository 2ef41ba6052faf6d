/*
 * Keeps the profile's recovery backups within count and byte quotas and deletes the profile's own
 * files on request. TrimBackupsAsync takes valid candidates from RecoveryService, preserves one
 * snapshot, and removes the oldest others until both limits hold, emitting a limit.applied event
 * when anything was removed. PlanPurge lists only existing files with fixed names in the profile
 * root and its Logs, Backups and Recovery folders. PurgeLocalDataAsync rebuilds that plan, deletes
 * each file, then removes folders left empty. Files and folders that are reparse points are
 * rejected before being listed or deleted.
 */
using System.Text.RegularExpressions;
using Buffer.Core;

namespace Buffer.Storage;

public sealed record BackupRetentionResult(int RemovedBackups, long RemainingBytes, int RemainingBackups);
public sealed record LocalDataPurgePlan(IReadOnlyList<string> OwnedFiles, IReadOnlyList<string> KnownExports);
/// <summary>
/// Success is true only when no owned file failed; files already missing count neither as deleted
/// nor as failed.
/// </summary>
public sealed record LocalDataPurgeResult(int DeletedFiles, IReadOnlyList<string> FailedFiles) { public bool Success => FailedFiles.Count == 0; }

/// <summary>Enforces local resource retention and removes only files owned by this profile.</summary>
public sealed class LibraryMaintenance
{
    private readonly string _root;
    private readonly ResourceLimits _limits;
    private readonly IEventSink _events;
    private static readonly string[] DatabaseFiles =
    [
        "library.sqlite3", "library.sqlite3-wal", "library.sqlite3-shm", "key.dpapi", "library.initialized"
    ];
    /// <summary>
    /// Root-level names owned by the profile; DatabaseFiles is also reused as the name list inside
    /// Recovery staging and original folders.
    /// </summary>
    private static readonly string[] RootFiles = [..DatabaseFiles,
        "ui-settings.json", "ui-settings.json.tmp", "notes.dpapi", "notes.dpapi.tmp", "resource-limits.json",
        "export-journal.dpapi", "recovery-journal.dpapi", "activation.request", "profile.owner"];

    public LibraryMaintenance(string profileRoot, ResourceLimits limits, IEventSink? events = null)
    {
        // Normalised to a full path without a trailing separator so the Backups prefix check and
        // the comparison against _root in PurgeLocalDataAsync line up.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(profileRoot));
        _limits = limits;
        _events = events ?? new NullEventSink();
        limits.Validate();
    }

    /// <summary>Trims managed recovery snapshots for both the normal count and byte quotas, preserving the supplied path.</summary>
    public async Task<BackupRetentionResult> TrimBackupsAsync(RecoveryService recovery, string? preserveBackupPath = null, CancellationToken cancellationToken = default)
    {
        var backups = (await recovery.ListCandidatesAsync(cancellationToken).ConfigureAwait(false))
            .Where(x => x.IsValid).OrderByDescending(x => x.CreatedAt).ToList();
        // With no explicit path the newest valid backup is preserved; an explicit path must match
        // a valid candidate, case-insensitively, or the call fails before anything is deleted.
        var protectedPath = preserveBackupPath is null ? backups.FirstOrDefault()?.Path : Path.GetFullPath(preserveBackupPath);
        if (protectedPath is not null && !backups.Any(x => string.Equals(x.Path, protectedPath, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("recovery.invalid_backup");

        var bytes = backups.Sum(Size);
        var originalBytes = bytes;
        var observedBackups = backups.Count;
        int removed = 0;
        // Walks from the oldest entry toward the newest and stops once both limits hold; with
        // MaxManagedBackups 3 and five backups under the byte limit, indexes 4 and 3 are removed
        // and the loop ends.
        for (int i = backups.Count - 1; i >= 0 && (backups.Count > _limits.MaxManagedBackups || bytes > _limits.MaxManagedBackupBytes); i--)
        {
            if (string.Equals(backups[i].Path, protectedPath, StringComparison.OrdinalIgnoreCase)) continue;
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = backups[i];
            var size = Size(candidate);
            var directory = Path.GetDirectoryName(candidate.Path)!;
            // Deletion is confined to a recovery- folder inside the profile's Backups folder; only
            // its snapshot.backup and key.dpapi are removed, and the folder itself only if that
            // leaves it empty.
            ValidateBackupDirectory(directory);
            foreach (var file in new[] { "snapshot.backup", "key.dpapi" })
            {
                var path = Path.Combine(directory, file);
                if (File.Exists(path)) { RejectReparse(path); File.Delete(path); }
            }
            TryRemoveEmpty(directory);
            backups.RemoveAt(i);
            bytes -= size;
            removed++;
        }
        // If the limits still fail once every non-preserved backup is gone, this throws, and the
        // deletions already made stay in effect.
        if (backups.Count > _limits.MaxManagedBackups || bytes > _limits.MaxManagedBackupBytes)
            throw new InvalidDataException("recovery.backup_quota");
        if (removed > 0)
        {
            // The event reports the count limit when the starting count exceeded it, otherwise the
            // byte limit together with the starting byte total.
            bool countTrim = observedBackups > _limits.MaxManagedBackups;
            _events.Emit("limit.applied", "success", null, new Dictionary<string, object?>
            {
                ["limit_name"] = countTrim ? nameof(ResourceLimits.MaxManagedBackups) : nameof(ResourceLimits.MaxManagedBackupBytes),
                ["observed"] = countTrim ? observedBackups : originalBytes,
                ["configured"] = countTrim ? _limits.MaxManagedBackups : _limits.MaxManagedBackupBytes,
                ["action_kind"] = "remove_backup"
            });
        }
        return new BackupRetentionResult(removed, bytes, backups.Count);
    }

    /// <summary>Builds the deterministic ownership manifest. Callers that track exports pass their known outputs separately.</summary>
    public LocalDataPurgePlan PlanPurge(IEnumerable<string>? knownExports = null)
    {
        // Case-insensitive set so one file reached through differently cased paths is listed once;
        // Add stores only files that exist, as full paths.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in RootFiles) Add(Path.Combine(_root, file), files);
        var logs = Path.Combine(_root, "Logs");
        // A reparse point found while planning throws InvalidDataException out of PlanPurge
        // itself.
        if (Directory.Exists(logs)) { RejectReparse(logs); foreach (var log in new[] { "app.jsonl", "app.jsonl.1" }) Add(Path.Combine(logs, log), files); }
        var backups = Path.Combine(_root, "Backups");
        if (Directory.Exists(backups))
        {
            RejectReparse(backups);
            foreach (var d in Directory.EnumerateDirectories(backups, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(d);
                if (!name.StartsWith("recovery-", StringComparison.Ordinal) && !name.StartsWith(".pending-", StringComparison.Ordinal)) continue;
                RejectReparse(d); Add(Path.Combine(d, "snapshot.backup"), files); Add(Path.Combine(d, "key.dpapi"), files);
            }
        }
        var recovery = Path.Combine(_root, "Recovery");
        if (Directory.Exists(recovery))
        {
            RejectReparse(recovery);
            foreach (var d in Directory.EnumerateDirectories(recovery, "*", SearchOption.TopDirectoryOnly))
            {
                // Only staging- or original- folders named with exactly 32 lowercase hex digits
                // are considered; other folders under Recovery are left alone.
                if (!Regex.IsMatch(Path.GetFileName(d), "^(staging|original)-[a-f0-9]{32}$")) continue;
                RejectReparse(d); foreach (var file in DatabaseFiles) Add(Path.Combine(d, file), files);
            }
        }
        // Known exports are only deduplicated and returned; PurgeLocalDataAsync calls PlanPurge
        // without them, so exports are not deleted by this class.
        return new(files.Order(StringComparer.OrdinalIgnoreCase).ToArray(), (knownExports ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>Deletes the exact owned files from <see cref="PlanPurge"/> and tolerates locked/missing artifacts.</summary>
    public Task<LocalDataPurgeResult> PurgeLocalDataAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The plan is rebuilt when the task runs, so files created after an earlier PlanPurge
            // call are included; a planning error faults the task rather than landing in
            // FailedFiles.
            var plan = PlanPurge();
            var failed = new List<string>(); int deleted = 0;
            foreach (var file in plan.OwnedFiles)
            {
                try
                {
                    var relative = Path.GetRelativePath(_root, file);
                    // A path that resolves outside the profile root is recorded as failed instead
                    // of deleted.
                    if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathFullyQualified(relative))
                        throw new InvalidDataException("purge.path_invalid");
                    if (!File.Exists(file)) continue;
                    RejectReparse(file); File.Delete(file); deleted++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { failed.Add(Path.GetRelativePath(_root, file)); }
            }
            // Longest paths go first so nested folders are tried before their parents; the
            // top-level folders follow, since they can only empty once their subfolders are gone.
            foreach (var directory in plan.OwnedFiles.Select(Path.GetDirectoryName).Where(x => x is not null && x != _root).Distinct().OrderByDescending(x => x!.Length))
                TryRemoveEmpty(directory!);
            foreach (var empty in new[] { "Logs", "Backups", "Recovery" }) TryRemoveEmpty(Path.Combine(_root, empty));
            return new LocalDataPurgeResult(deleted, failed);
        }, cancellationToken);
    }

    private void ValidateBackupDirectory(string directory)
    {
        var prefix = Path.Combine(_root, "Backups") + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(directory).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(directory).StartsWith("recovery-", StringComparison.Ordinal))
            throw new InvalidDataException("purge.path_invalid");
        RejectReparse(directory);
    }
    /// <summary>
    /// Treats any reparse point, such as a symbolic link or junction, as an invalid path.
    /// </summary>
    private static void RejectReparse(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("purge.path_invalid"); }
    private static void TryRemoveEmpty(string path)
    {
        // Non-recursive delete of an already empty folder; lock and permission errors are ignored
        // so cleanup does not fail the caller.
        try { if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path, false); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Adds the sizes of the snapshot file and the key.dpapi beside it, skipping whichever does not
    /// exist.
    /// </summary>
    internal static long Size(RecoveryCandidate c) => new[] { c.Path, Path.Combine(Path.GetDirectoryName(c.Path)!, "key.dpapi") }.Where(File.Exists).Sum(f => new FileInfo(f).Length);
    private static void Add(string path, HashSet<string> files) { if (File.Exists(path)) { RejectReparse(path); files.Add(Path.GetFullPath(path)); } }
}
