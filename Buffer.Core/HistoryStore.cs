/*
 * Keeps the clipboard history as an array of immutable items, loaded once from a repository by
 * InitializeAsync and validated against resource limits. Each public mutator after that hands
 * ApplyAsync a lambda that edits a working list and returns whether anything changed; some also
 * pass an afterCommit callback that adjusts the single-level undo slot. Items are deep-copied on
 * the way in and on the way out, so callers never hold the stored objects. Exact-content matching
 * uses a per-id fingerprint cache. Retention rules come from RetentionPolicy, and display order
 * comes from Ordered.
 */
using System.Linq;

namespace Buffer.Core;

/// <summary>The sole mutation boundary and authority for application history state.</summary>
public sealed partial class HistoryStore
{
    /// <summary>
    /// Single-slot async gate. InitializeAsync holds it across the repository load and releases it
    /// in a finally block, so a failed or cancelled load leaves it free.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Lock taken by Snapshot, CanUndo and the state swap in InitializeAsync. Monitor locks are
    /// reentrant, so reading Snapshot while already holding it is allowed.
    /// </summary>
    private readonly object _stateSync = new();
    private readonly IHistoryRepository _repository;
    private readonly IEventSink _events;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Each entry keeps the payload reference its fingerprint came from, so FindExact can tell when
    /// an item's Content object has been replaced and must be hashed again.
    /// </summary>
    private readonly Dictionary<Guid, (ClipboardPayload Content, string Fingerprint)> _fingerprints = [];
    /// <summary>
    /// Stored in no particular order; Ordered derives the display order.
    /// </summary>
    private HistoryItem[] _items = [];
    /// <summary>
    /// Deep copy of the most recently deleted item, which is the only undo level. A later delete
    /// overwrites it; undo, both clears and a replacing import set it to null.
    /// </summary>
    private HistoryItem? _lastDeleted;
    /// <summary>
    /// Zero until InitializeAsync sets it to 1.
    /// </summary>
    private long _version;
    private ResourceLimits _limits;
    private bool _initialized;

    /// <summary>
    /// A null sink falls back to NullEventSink and a null clock to system time. The limits are not
    /// checked here; InitializeAsync validates them.
    /// </summary>
    public HistoryStore(
        IHistoryRepository repository,
        ResourceLimits limits,
        IEventSink? events = null,
        TimeProvider? clock = null)
    {
        _repository = repository;
        _limits = limits;
        _events = events ?? new NullEventSink();
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read without taking the state lock.
    /// </summary>
    public long Version => Interlocked.Read(ref _version);
    public bool CanUndo { get { lock (_stateSync) return _lastDeleted is not null; } }
    public event Action<HistorySnapshot>? Changed;

    /// <summary>
    /// Built under the lock and deep-copied in display order, so later changes or caller edits
    /// cannot leak between the store and the snapshot.
    /// </summary>
    public HistorySnapshot Snapshot
    {
        get
        {
            lock (_stateSync)
            { return new(_version, Ordered(_items).Select(x => x.DeepCopy()).ToArray()); }
        }
    }

    /// <summary>
    /// Runs only once. A second call returns early with snapshot still null, so it emits no event
    /// and sends no notification.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        HistorySnapshot? snapshot = null;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_initialized) return;
            _limits.Validate();
            IReadOnlyList<HistoryItem> loaded = await _repository.LoadAsync(cancellationToken);
            List<HistoryItem> items = [];
            HashSet<Guid> ids = [];
            // The whole load is rejected if any item fails validation, is unsaved, or repeats an
            // id. _items is untouched until every item has passed.
            foreach (HistoryItem item in loaded)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ValidateItem(item);
                // Temporary captures and external noise must not survive into the authoritative library.
                if (!item.IsSaved || !ids.Add(item.Id))
                    throw new HistoryOperationException("history.library_invalid");
                // Copies each item so the store does not share objects with what the repository
                // returned.
                items.Add(item.DeepCopy());
            }
            cancellationToken.ThrowIfCancellationRequested();
            lock (_stateSync)
            {
                _items = items.ToArray();
                _version = 1;
                _initialized = true;
                snapshot = Snapshot;
            }
            // Emitted while still holding the gate, after the new state is visible.
            _events.Emit("library.recovered", "success", null, new Dictionary<string, object?>
            { ["recovery_kind"] = "startup", ["restored_count"] = items.Count });
        }
        finally { _gate.Release(); }
        // Runs after the gate is released, so handlers run without the gate or the state lock
        // held.
        if (snapshot is not null) Notify(snapshot);
    }

    /// <summary>
    /// Identical content already in the list is updated rather than duplicated. Its source fields
    /// are refreshed, its counts are bumped and its last-copied time is kept monotonic. For
    /// example, CopyCount 3 becomes 4, and an unsaved item captured with autoSave becomes saved.
    /// autoSave can set IsSaved but never clears it.
    /// </summary>
    public async Task<HistoryItem> CaptureAsync(ClipboardPayload payload, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        ContentPolicy.Validate(payload, _limits);
        ClipboardPayload copy = payload.DeepCopy();
        HistoryItem? result = null;
        // Read once, before the mutation, so a new item gets equal CreatedAt and LastCopiedAt. For
        // an existing item, Later keeps a stored time that is ahead of the clock.
        DateTimeOffset now = _clock.GetUtcNow();
        CleanupPlan? cleanup = null;
        await ApplyAsync("capture", items =>
        {
            int existing = FindExact(items, copy);
            if (existing >= 0)
            {
                HistoryItem item = items[existing];
                result = item with
                {
                    Content = item.Content with { Source = copy.Source, SourceExecutable = copy.SourceExecutable, IsIncomplete = copy.IsIncomplete },
                    LastCopiedAt = Later(item.LastCopiedAt, now),
                    CopyCount = Increment(item.CopyCount),
                    IsSaved = item.IsSaved || autoSave,
                    ContentVersion = Increment(item.ContentVersion)
                };
                items[existing] = result;
            }
            else
            {
                result = new HistoryItem { Content = copy, CreatedAt = now, LastCopiedAt = now, IsSaved = autoSave };
                items.Add(result);
            }
            ValidateItem(result);
            // Passes the captured item's id as the set to preserve. Cleanup is allowed, so
            // evictions happen in place, and an impossible quota throws history.protected_quota.
            cleanup = EnforceLimits(items, [result.Id], allowCleanup: true);
            return true;
        }, cancellationToken);
        ReportCleanup(cleanup);
        // The caller gets a copy, never the stored instance.
        return result!.DeepCopy();
    }

    /// <summary>
    /// Unsaving a pinned item throws unless unpinIfNeeded is set, in which case the item is also
    /// unpinned. It is a no-op when the saved state already matches, except when unsaving a pinned
    /// item. For example, save=true on a saved pinned item returns false, while save=false with
    /// unpinIfNeeded on that item clears both flags.
    /// </summary>
    public Task SaveAsync(Guid id, bool save, bool unpinIfNeeded = false, CancellationToken cancellationToken = default) =>
        ApplyAsync(save ? "save" : "unsave", items =>
        {
            int index = IndexOf(items, id);
            HistoryItem item = items[index];
            if (!save && item.IsPinned && !unpinIfNeeded) throw new HistoryOperationException("history.pinned_must_be_saved");
            if (item.IsSaved == save && (!item.IsPinned || save)) return false;
            items[index] = item with { IsSaved = save, IsPinned = save && item.IsPinned, ContentVersion = Increment(item.ContentVersion) };
            // Closes the gap in pin order left when an item is unpinned.
            NormalizePins(items);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Pinning forces IsSaved and sets PinOrder to long.MinValue, so NormalizePins moves the item
    /// to the top: pins at 0 and 1 become 1 and 2, and the new pin becomes 0. Unpinning keeps
    /// IsSaved and the stale PinOrder, which only matters while the item is pinned.
    /// </summary>
    public Task PinAsync(Guid id, bool pin, CancellationToken cancellationToken = default) =>
        ApplyAsync(pin ? "pin" : "unpin", items =>
        {
            int index = IndexOf(items, id);
            HistoryItem item = items[index];
            if (item.IsPinned == pin) return false;
            items[index] = item with
            {
                IsPinned = pin,
                IsSaved = pin || item.IsSaved,
                PinOrder = pin ? long.MinValue : item.PinOrder,
                ContentVersion = Increment(item.ContentVersion)
            };
            NormalizePins(items);
            return true;
        }, cancellationToken);

    /// <summary>
    /// An unchanged title is a no-op. Validation rejects titles that break content or per-object
    /// limits. Cleanup is not allowed here, so a rename that pushes totals over quota throws
    /// instead of evicting other items.
    /// </summary>
    public Task RenameAsync(Guid id, string title, CancellationToken cancellationToken = default) =>
        ApplyAsync("rename", items =>
        {
            int index = IndexOf(items, id);
            HistoryItem item = items[index];
            if (item.Title == title) return false;
            HistoryItem renamed = item with { Title = title, ContentVersion = Increment(item.ContentVersion) };
            ValidateItem(renamed);
            items[index] = renamed;
            EnforceLimits(items, [], allowCleanup: false);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Always reports a change, even when called repeatedly. A null LastUsedAt counts as MinValue,
    /// so the first use takes the current time.
    /// </summary>
    public Task RecordUseAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApplyAsync("usage", items =>
        {
            int index = IndexOf(items, id);
            HistoryItem item = items[index];
            items[index] = item with
            {
                UseCount = Increment(item.UseCount),
                LastUsedAt = Later(item.LastUsedAt ?? DateTimeOffset.MinValue, _clock.GetUtcNow()),
                ContentVersion = Increment(item.ContentVersion)
            };
            return true;
        }, cancellationToken);

    /// <summary>
    /// Moves a pinned item to the top through the same long.MinValue trick as PinAsync. The
    /// null-forgiving FirstOrDefault holds because the target itself is pinned.
    /// </summary>
    public Task ReorderPinnedAsync(Guid id, CancellationToken cancellationToken = default) =>
        ApplyAsync("pin", items =>
        {
            int index = IndexOf(items, id);
            HistoryItem item = items[index];
            if (!item.IsPinned) throw new HistoryOperationException("history.not_pinned");
            HistoryItem first = Ordered(items).FirstOrDefault(x => x.IsPinned)!;
            if (first.Id == id) return false;
            items[index] = item with { PinOrder = long.MinValue, ContentVersion = Increment(item.ContentVersion) };
            NormalizePins(items);
            return true;
        }, cancellationToken);

    /// <summary>
    /// The removed item is held in a local so the afterCommit callback can store a copy for undo.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        HistoryItem? deleted = null;
        return ApplyAsync("delete", items =>
        {
            int index = IndexOf(items, id);
            deleted = items[index];
            items.RemoveAt(index);
            return true;
        }, cancellationToken, afterCommit: () => _lastDeleted = deleted?.DeepCopy());
    }

    /// <summary>
    /// If identical content was captured again after the delete, the restored item is merged into
    /// it instead of being duplicated. A restored id that is already in use gets a fresh Guid.
    /// </summary>
    public Task UndoDeleteAsync(CancellationToken cancellationToken = default) =>
        ApplyAsync("undo", items =>
        {
            if (_lastDeleted is null) return false;
            HistoryItem restored = _lastDeleted.DeepCopy();
            int existing = FindExact(items, restored.Content);
            if (existing >= 0)
            {
                // The pinned count is the appended pin order. With 2 pins, a restored pinned item
                // merged into an unpinned one gets PinOrder 2, placing it after the existing pins.
                items[existing] = Merge(items[existing], restored, items.Count(x => x.IsPinned));
            }
            else
            {
                if (items.Any(x => x.Id == restored.Id)) restored = restored with { Id = Guid.NewGuid() };
                items.Add(restored);
            }
            NormalizePins(items);
            EnforceLimits(items, [], allowCleanup: false);
            return true;
        }, cancellationToken, afterCommit: () => _lastDeleted = null);

    /// <summary>
    /// Reports a change only if at least one unsaved item was removed.
    /// </summary>
    public Task ClearUnsavedAsync(CancellationToken cancellationToken = default) =>
        ApplyAsync("clear", items => items.RemoveAll(x => !x.IsSaved) > 0,
            cancellationToken, afterCommit: () => _lastDeleted = null);

    public Task DeleteAllAsync(CancellationToken cancellationToken = default) =>
        ApplyAsync("clear", items =>
        {
            bool changed = items.Count > 0;
            items.Clear();
            return changed;
        }, cancellationToken, afterCommit: () => _lastDeleted = null);

    /// <summary>
    /// Reports a change only when the plan removed items. ReportCleanup emits an event only for a
    /// plan with ids.
    /// </summary>
    public async Task CleanupAsync(CancellationToken cancellationToken = default)
    {
        CleanupPlan? plan = null;
        await ApplyAsync("cleanup", items =>
        {
            int before = items.Count;
            plan = EnforceLimits(items, [], allowCleanup: true);
            return items.Count != before;
        }, cancellationToken);
        ReportCleanup(plan);
    }

    /// <summary>
    /// Each item is validated with the saved flag it will receive, so a pinned but unsaved item is
    /// accepted. expectedVersion makes the import fail if the store has changed since the caller
    /// read Version.
    /// </summary>
    public async Task ImportAsync(IReadOnlyList<HistoryItem> incoming, bool replace, long expectedVersion, bool saveAll = false, CancellationToken cancellationToken = default)
    {
        // Checks only the incoming count. The combined total after a merge is checked by
        // EnforceLimits.
        if (incoming.Count > _limits.MaxCards) throw new HistoryOperationException("history.cards_limit");
        List<HistoryItem> copy = [];
        foreach (HistoryItem item in incoming)
        {
            ValidateItem(item with { IsSaved = item.IsSaved || item.IsPinned || saveAll });
            copy.Add(item.DeepCopy());
        }
        await ApplyAsync(replace ? "replace" : "merge", items =>
        {
            // Compared inside the mutation, against the version current when the edit runs.
            if (Version != expectedVersion) throw new HistoryOperationException("import.version_changed");
            if (replace) items.Clear();
            foreach (HistoryItem raw in copy)
            {
                // Times are normalised to UTC and ContentVersion restarts at 1 for imported data.
                HistoryItem item = raw with
                {
                    IsSaved = raw.IsSaved || raw.IsPinned || saveAll,
                    CreatedAt = raw.CreatedAt.ToUniversalTime(),
                    LastCopiedAt = raw.LastCopiedAt.ToUniversalTime(),
                    LastUsedAt = raw.LastUsedAt?.ToUniversalTime(),
                    ContentVersion = 1
                };
                int existing = FindExact(items, item.Content);
                if (existing >= 0)
                    items[existing] = Merge(items[existing], item, items.Count(x => x.IsPinned));
                else
                {
                    if (items.Any(x => x.Id == item.Id)) item = item with { Id = Guid.NewGuid() };
                    // New pins are appended after the existing ones. NormalizePins then renumbers
                    // them densely.
                    if (item.IsPinned) item = item with { PinOrder = items.Count(x => x.IsPinned) };
                    items.Add(item);
                }
            }
            NormalizePins(items);
            EnforceLimits(items, [], allowCleanup: false);
            return true;
        }, cancellationToken, afterCommit: () => { if (replace) _lastDeleted = null; });
    }

    /// <summary>
    /// Each handler gets its own deep copy, so one handler cannot alter what the next one sees. A
    /// throwing handler is reported as operation.failed, and the remaining handlers still run.
    /// </summary>
    private void Notify(HistorySnapshot snapshot)
    {
        if (Changed is null) return;
        foreach (Action<HistorySnapshot> handler in Changed.GetInvocationList().Cast<Action<HistorySnapshot>>())
        {
            try { handler(new HistorySnapshot(snapshot.Version, snapshot.Items.Select(x => x.DeepCopy()).ToArray())); }
            catch { _events.Emit("operation.failed", "error", "operation.failed", new Dictionary<string, object?> { ["operation_kind"] = "preview", ["error_code"] = "unknown", ["recoverable"] = true }); }
        }
    }

    /// <summary>
    /// Checks the metadata first, including that a pinned item is saved. It then checks the content
    /// against ContentPolicy, and finally the item's byte size from RetentionPolicy against
    /// MaxObjectBytes.
    /// </summary>
    private void ValidateItem(HistoryItem item)
    {
        if (item.Id == Guid.Empty || item.Content is null || item.CopyCount < 1 || item.UseCount < 0 || item.ContentVersion < 1 || (item.IsPinned && !item.IsSaved))
            throw new HistoryOperationException("history.metadata_invalid");
        ContentPolicy.Validate(item.Content, _limits);
        if (ItemBytes(item) > _limits.MaxObjectBytes) throw new HistoryOperationException("history.object_limit");
    }

    private static long ItemBytes(HistoryItem item) => RetentionPolicy.ItemBytes(item);

    /// <summary>
    /// Asks RetentionPolicy for a plan over the working list. When the quota cannot be met, it
    /// throws history.protected_quota if cleanup was allowed. Otherwise it throws
    /// history.cards_limit if the card count is over MaxCards, or history.library_limit if not. On
    /// success it removes the planned ids in place and returns the plan.
    /// </summary>
    private CleanupPlan? EnforceLimits(
        List<HistoryItem> items,
        IReadOnlyCollection<Guid> preserve,
        bool allowCleanup)
    {
        CleanupPlan plan = RetentionPolicy.PlanCleanup(
            new HistorySnapshot(Version, items),
            _limits,
            _clock.GetUtcNow(),
            allowCleanup,
            preserve);
        if (!plan.CanMeetQuota)
        {
            throw new HistoryOperationException(
                allowCleanup
                    ? "history.protected_quota"
                    : items.Count > _limits.MaxCards
                        ? "history.cards_limit"
                        : "history.library_limit");
        }
        // A hash set keeps the removal at one lookup per item.
        HashSet<Guid> removed = plan.ItemIds.ToHashSet();
        items.RemoveAll(x => removed.Contains(x.Id));
        return plan;
    }

    private void ReportCleanup(CleanupPlan? plan)
    {
        if (plan is { ItemIds.Count: > 0 })
            _events.Emit("limit.applied", "success", null,
                new Dictionary<string, object?>
                {
                    ["limit_name"] = plan.LimitName,
                    ["observed"] = plan.Observed,
                    ["configured"] = plan.Configured,
                    ["action_kind"] = "remove_unsaved"
                });
    }

    /// <summary>
    /// Compares the cheap fingerprint first, then confirms with ContentEquals, so two different
    /// payloads that share a fingerprint are never treated as equal.
    /// </summary>
    private int FindExact(List<HistoryItem> items, ClipboardPayload content)
    {
        string fingerprint = content.Fingerprint;
        for (int i = 0; i < items.Count; i++)
        {
            HistoryItem item = items[i];
            if (!_fingerprints.TryGetValue(item.Id, out (ClipboardPayload Content, string Fingerprint) cached)
                || !ReferenceEquals(cached.Content, item.Content))
            {
                cached = (item.Content, item.Content.Fingerprint);
                _fingerprints[item.Id] = cached;
            }
            if (cached.Fingerprint == fingerprint && item.Content.ContentEquals(content)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Throws history.not_found rather than returning -1, so callers can index the list directly.
    /// </summary>
    private static int IndexOf(List<HistoryItem> items, Guid id)
    {
        int index = items.FindIndex(x => x.Id == id);
        if (index < 0) throw new HistoryOperationException("history.not_found");
        return index;
    }

    /// <summary>
    /// Keeps the local title unless it is empty, ORs the saved and pinned flags, and keeps the
    /// earliest creation time. It takes the latest copy and use times and the larger count of each,
    /// so local CopyCount 2 and incoming 5 give 5. A local pin keeps its order; a pin that comes
    /// only from incoming gets appendedPinOrder.
    /// </summary>
    private static HistoryItem Merge(HistoryItem local, HistoryItem incoming, long appendedPinOrder)
    {
        HistoryItem merged = local with
        {
            Title = string.IsNullOrEmpty(local.Title) ? incoming.Title : local.Title,
            IsSaved = local.IsSaved || incoming.IsSaved || incoming.IsPinned,
            IsPinned = local.IsPinned || incoming.IsPinned,
            PinOrder = local.IsPinned ? local.PinOrder : incoming.IsPinned ? appendedPinOrder : local.PinOrder,
            CreatedAt = local.CreatedAt < incoming.CreatedAt ? local.CreatedAt : incoming.CreatedAt,
            LastCopiedAt = Later(local.LastCopiedAt, incoming.LastCopiedAt),
            LastUsedAt = local.LastUsedAt is null ? incoming.LastUsedAt : incoming.LastUsedAt is null ? local.LastUsedAt : Later(local.LastUsedAt.Value, incoming.LastUsedAt.Value),
            CopyCount = Math.Max(local.CopyCount, incoming.CopyCount),
            UseCount = Math.Max(local.UseCount, incoming.UseCount)
        };
        // Record equality detects a merge that changed nothing, so ContentVersion is bumped only
        // on a real change.
        return merged == local ? local : merged with { ContentVersion = Increment(local.ContentVersion) };
    }

    /// <summary>
    /// Renumbers pins 0 to n-1 by their current PinOrder, with ties broken by Id, so PinOrders of
    /// long.MinValue, 0 and 1 become 0, 1 and 2. Only items whose order changes are rewritten, and
    /// only those get a ContentVersion bump.
    /// </summary>
    private static void NormalizePins(List<HistoryItem> items)
    {
        HistoryItem[] pinned = items.Where(x => x.IsPinned).OrderBy(x => x.PinOrder).ThenBy(x => x.Id).ToArray();
        for (int i = 0; i < pinned.Length; i++)
            if (pinned[i].PinOrder != i)
            {
                int index = IndexOf(items, pinned[i].Id);
                items[index] = pinned[i] with { PinOrder = i, ContentVersion = Increment(pinned[i].ContentVersion) };
            }
    }

    /// <summary>
    /// Pinned items come first by PinOrder, then unpinned items by most recent copy. Id is the
    /// final tie-break, which makes the order deterministic.
    /// </summary>
    private static IEnumerable<HistoryItem> Ordered(IEnumerable<HistoryItem> items) =>
        items.OrderByDescending(x => x.IsPinned)
            .ThenBy(x => x.IsPinned ? x.PinOrder : 0)
            .ThenByDescending(x => x.LastCopiedAt)
            .ThenBy(x => x.Id);

    /// <summary>
    /// Saturates at long.MaxValue instead of wrapping to a negative value.
    /// </summary>
    private static long Increment(long value) => value == long.MaxValue ? long.MaxValue : value + 1;
    /// <summary>
    /// On equal times it returns b.
    /// </summary>
    private static DateTimeOffset Later(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
    /// <summary>
    /// Counts the ids that were added, removed, or whose record differs. ToDictionary throws if
    /// either list repeats an id.
    /// </summary>
    private static int Affected(IReadOnlyList<HistoryItem> old, IReadOnlyList<HistoryItem> next)
    {
        Dictionary<Guid, HistoryItem> before = old.ToDictionary(x => x.Id), after = next.ToDictionary(x => x.Id);
        return before.Keys.Union(after.Keys).Count(id => !before.TryGetValue(id, out HistoryItem? a) || !after.TryGetValue(id, out HistoryItem? b) || a != b);
    }
}
