namespace Buffer.Core;

public sealed partial class HistoryStore
{
    /// <summary>
    /// Runs one mutation under the gate on a copy of the items. Only a mutation that reports a
    /// change is committed, and the in-memory state changes only after the saved items are
    /// persisted, so a throw anywhere leaves items and version as they were.
    /// </summary>
    private async Task ApplyAsync(string mutationKind, Func<List<HistoryItem>, bool> mutate, CancellationToken cancellationToken, Action? afterCommit = null)
    {
        HistorySnapshot? snapshot = null;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!_initialized) throw new HistoryOperationException("history.not_initialized");
            HistoryItem[] before;
            lock (_stateSync) before = _items;
            // A shallow copy: mutations replace records instead of changing them, so untouched
            // items stay equal and Affected counts only real changes.
            List<HistoryItem> items = [.. before];
            if (!mutate(items)) return;
            HistoryItem[] saved = [.. items.Where(x => x.IsSaved)];
            await _repository.CommitAsync(saved, cancellationToken);
            lock (_stateSync)
            {
                _items = [.. items];
                Interlocked.Increment(ref _version);
                snapshot = Snapshot;
            }
            afterCommit?.Invoke();
            _events.Emit("library.committed", "success", null, new Dictionary<string, object?>
            {
                ["mutation_kind"] = mutationKind,
                ["affected_count"] = Affected(before, items),
                ["persisted_count"] = saved.Length
            });
        }
        finally { _gate.Release(); }
        if (snapshot is not null) Notify(snapshot);
    }
}
