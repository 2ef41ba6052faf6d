/*
 * Checks a validated archive against the current history snapshot, then commits it as a merge or a
 * full replacement. BuildPlan counts duplicates and conflicts and records the snapshot version it
 * saw. CommitAsync refuses the plan if that version has moved on. For a replace, it first requires
 * a backup that matches the live snapshot. Every outcome emits one "import.result" event, and
 * failures are rethrown after the event.
 */
using System.Security.Cryptography;
using Buffer.Core;
using Buffer.Core.Diagnostics;

namespace Buffer.Transfer;

/// <summary>Commits validated imports as one history transaction.</summary>
public sealed class ImportService
{
    private readonly HistoryStore _store;
    private readonly Func<HistorySnapshot, CancellationToken, Task<RecoveryBackupInfo>>? _backup;
    private readonly IEventSink _events;
    private readonly TestHooks? _hooks;
    /// <param name="backup">Must back up the expected live snapshot before a replacing import is committed.</param>
    public ImportService(HistoryStore store, Func<HistorySnapshot, CancellationToken, Task<RecoveryBackupInfo>>? backup = null, IEventSink? events = null, TestHooks? hooks = null)
    { _store = store; _backup = backup; _events = events ?? new NullEventSink(); _hooks = hooks; }

    public ImportPlan BuildPlan(ArchiveAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        HistorySnapshot snapshot = _store.Snapshot;
        // The fingerprint only buckets candidates, and ContentEquals decides real equality.
        Dictionary<string, HistoryItem[]> byFingerprint = snapshot.Items.GroupBy(item => item.Content.Fingerprint, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        // ToDictionary throws if two snapshot items share an Id.
        Dictionary<Guid, HistoryItem> byId = snapshot.Items.ToDictionary(item => item.Id);
        int duplicates = 0, conflicts = 0;
        foreach (HistoryItem incoming in analysis.ValidatedItems)
        {
            HistoryItem? duplicate = byFingerprint.TryGetValue(incoming.Content.Fingerprint, out var candidates)
                ? candidates.FirstOrDefault(item => item.Content.ContentEquals(incoming.Content))
                : null;
            if (duplicate is not null)
            {
                duplicates++;
                // A duplicate is also a conflict when both titles are non-empty and differ:
                // "Notes" against "notes" counts, but "" against "Notes" does not.
                if (!string.IsNullOrEmpty(duplicate.Title) && !string.IsNullOrEmpty(incoming.Title) && duplicate.Title != incoming.Title) conflicts++;
            }
            else if (byId.TryGetValue(incoming.Id, out var existing) && !existing.Content.ContentEquals(incoming.Content)) conflicts++;
        }
        // The with-expression copies the analysis summary, replacing only the two counts.
        return new ImportPlan(analysis, snapshot.Version, analysis.Summary with { DuplicateCount = duplicates, ConflictCount = conflicts });
    }

    public async Task<ImportResult> CommitAsync(ImportPlan plan, bool replace, bool saveAll, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        string mode = replace ? "replace" : "merge";
        RecoveryBackupInfo? completedBackup = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            HistorySnapshot current = _store.Snapshot;
            // The plan is stale if any change landed after BuildPlan.
            if (current.Version != plan.ExpectedVersion) throw new HistoryOperationException("import.version_changed");
            if (replace)
            {
                if (_backup is null) throw new TransferException("import.backup_required");
                completedBackup = await _backup(current, cancellationToken).ConfigureAwait(false);
                // The backup must describe exactly this version and item count, and both its file
                // and key file must exist.
                if (completedBackup.LibraryVersion != current.Version || completedBackup.ItemCount != current.Items.Count || !File.Exists(completedBackup.Path) || !File.Exists(completedBackup.KeyPath))
                    throw new TransferException("import.backup_required");
            }
            if (_hooks is not null) await _hooks.ReachAsync("import.before_commit", cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The expected version is passed again so the store can reject a change racing after
            // the check above.
            await _store.ImportAsync(plan.ValidatedItems, replace, plan.ExpectedVersion, saveAll, cancellationToken).ConfigureAwait(false);
            HistorySnapshot committed = _store.Snapshot;
            // The reported counts come from the plan, not from the committed snapshot.
            _events.Emit("import.result", "success", null, new Dictionary<string, object?> { ["mode"] = mode, ["item_count"] = plan.Summary.ItemCount, ["duplicate_count"] = plan.Summary.DuplicateCount, ["conflict_count"] = plan.Summary.ConflictCount });
            return new ImportResult(committed.Version, committed.Items.Count, plan.Summary.DuplicateCount, plan.Summary.ConflictCount, completedBackup);
        }
        catch (Exception exception)
        {
            // Cancellation maps to "operation.cancelled" and a version clash to
            // "import.version_changed". Everything else, including a missing backup, maps to
            // "import.invalid".
            string code = exception is OperationCanceledException ? "operation.cancelled" : exception is HistoryOperationException { Code: "import.version_changed" } ? "import.version_changed" : "import.invalid";
            _events.Emit("import.result", exception is OperationCanceledException ? "cancelled" : "rejected", code, new Dictionary<string, object?> { ["mode"] = mode, ["item_count"] = plan.Summary.ItemCount, ["duplicate_count"] = plan.Summary.DuplicateCount, ["conflict_count"] = plan.Summary.ConflictCount });
            throw;
        }
    }
}
