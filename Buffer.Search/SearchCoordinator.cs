/*
 * Keeps stale search results from reaching callers. Each query takes a new number from a shared
 * request counter and searches the snapshot that is current when the call starts. The result is
 * then dropped if a newer query or Invalidate has changed the counter, or if the snapshot provider
 * now reports a different library version. A dropped result emits an event and returns null.
 */
using Buffer.Core;

namespace Buffer.Search;

public sealed class SearchCoordinator
{
    private SearchService _service;
    private Func<HistorySnapshot> _snapshotProvider;
    /// <summary>
    /// Read and changed only through Interlocked, so concurrent queries each get a distinct
    /// version.
    /// </summary>
    private long _requestVersion;
    private readonly IEventSink _events;

    public SearchCoordinator(SearchService service, Func<HistorySnapshot> snapshotProvider, IEventSink? events = null)
    {
        _service = service;
        _snapshotProvider = snapshotProvider;
        _events = events ?? new NullEventSink();
    }

    public long RequestVersion => Interlocked.Read(ref _requestVersion);

    public void Invalidate() => Interlocked.Increment(ref _requestVersion);

    public bool IsCurrent(SearchResult result) =>
        result.RequestVersion == RequestVersion && result.LibraryVersion == _snapshotProvider().Version;

    public async Task<SearchResult?> QueryAsync(
        string query,
        SearchFilter? filter = null,
        SearchOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The counter is bumped before the snapshot is read, so any later query or Invalidate
        // makes this result fail IsCurrent.
        var requestVersion = Interlocked.Increment(ref _requestVersion);
        var snapshot = _snapshotProvider();
        var result = await _service.QueryAsync(snapshot, query, filter, requestVersion, options, cancellationToken);
        if (!IsCurrent(result))
        {
            // The payload always reports library versions, even when the discard came from a newer
            // request version.
            _events.Emit("async.discarded", "rejected", "async.version_changed", new Dictionary<string, object>
            {
                ["operation_kind"] = "search",
                ["expected_version"] = result.LibraryVersion,
                ["actual_version"] = _snapshotProvider().Version
            });
            return null;
        }
        return result;
    }
}
