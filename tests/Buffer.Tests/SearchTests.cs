/*
 * Tests SearchService ranking, suggestions and filters, and SearchCoordinator's discarding of
 * stale results. Items are built by Item relative to a fixed Now, so age filters and recency order
 * are deterministic. Query wraps each call in a version-1 snapshot with request version 7, which
 * the results must echo back. The coordinator test parks the first query at a barrier so that a
 * newer query finishes ahead of it.
 */
using Buffer.Core;
using Buffer.Search;

namespace Buffer.Tests;

public sealed class SearchTests
{
    /// <summary>
    /// Fixed instant; every LastCopiedAt is derived from it, so age-based results never depend on
    /// the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A pinned item is always marked saved as well, matching the filter expectations below.
    /// </summary>
    private static HistoryItem Item(string text, string title = "", string? source = null, bool saved = false, bool pinned = false, int daysAgo = 0, ClipboardPayload? content = null) => new()
    {
        Title = title,
        Content = (content ?? ClipboardPayload.FromText(text)) with { Source = source },
        IsSaved = saved || pinned,
        IsPinned = pinned,
        LastCopiedAt = Now.AddDays(-daysAgo)
    };

    private static async Task<SearchResult> Query(HistoryItem[] items, string query, SearchFilter? filter = null, SearchOptions? options = null) =>
        await new SearchService().QueryAsync(new HistorySnapshot(1, items), query, filter, 7, options);

    [Fact]
    public async Task Query_RanksExactPrefixSubstringLayoutAndFuzzyMatches()
    {
        var exact = Item("report");
        var prefix = Item("reporting done");
        var substring = Item("misreport here");
        var layout = Item("привет мир");
        var fuzzy = Item("hello world");
        // Items are listed in reverse of the expected rank, so the order of hits comes from
        // ranking, not from input order.
        HistoryItem[] items = [fuzzy, layout, substring, prefix, exact];

        var byWord = await Query(items, "report");
        Assert.Equal([exact.Id, prefix.Id, substring.Id], byWord.Hits.Select(x => x.Id));
        Assert.Equal(["exact", "prefix", "substring"], byWord.Hits.Select(x => x.MatchKind));
        // LibraryVersion comes from the snapshot (1) and RequestVersion from the argument (7).
        Assert.Equal((1L, 7L), (byWord.LibraryVersion, byWord.RequestVersion));

        var swapped = await Query(items, "ghbdtn");
        Assert.Equal((layout.Id, "layout"), (swapped.Hits.Single().Id, swapped.Hits.Single().MatchKind));
        // This query reaches the Cyrillic item only through layout correction: turning
        // CorrectLayout off leaves no hits.
        Assert.Empty((await Query(items, "ghbdtn", options: new SearchOptions(CorrectLayout: false))).Hits);

        var typo = await Query(items, "helo");
        Assert.Equal((fuzzy.Id, "fuzzy"), (typo.Hits.Single().Id, typo.Hits.Single().MatchKind));
        Assert.Empty((await Query(items, "helo", options: new SearchOptions(Fuzzy: false))).Hits);
        // A query that strays further from "hello" gets no fuzzy hit.
        Assert.Empty((await Query(items, "hel1o2")).Hits);
    }

    [Fact]
    public async Task Suggestions_AreLongerWordsStartingWithTheQuery()
    {
        HistoryItem[] items = [Item("release notes"), Item("relay rele"), Item("Releases")];

        var result = await Query(items, "rel");

        // Suggestions are distinct, lower-cased and sorted, and exclude the query word itself.
        // "Releases" appears as "releases".
        Assert.Equal(["relay", "rele", "release", "releases"], result.Suggestions);
        Assert.Empty((await Query(items, "rel", options: new SearchOptions(Suggestions: false))).Suggestions);
        Assert.Empty((await Query(items, "")).Suggestions);
    }

    [Fact]
    public async Task Filters_NarrowByKindSavedPinnedSourceAndAge()
    {
        var text = Item("plain", source: "Notepad", daysAgo: 10);
        var url = Item("https://example.com/a", saved: true, source: "Edge");
        var image = Item("", content: Data.Image(), pinned: true);
        var files = Item("", content: Data.Files(@"C:\docs\a.txt"), daysAgo: 2);
        // Rich content carries text and HTML representations, and it still counts as Text below.
        var rich = Item("", content: new() { Representations = [new(PayloadFormats.Text, "bold"u8.ToArray()), new(PayloadFormats.Html, "<b>bold</b>"u8.ToArray())] }, daysAgo: 5);
        HistoryItem[] items = [text, url, image, files, rich];

        async Task<Guid[]> Ids(SearchFilter filter) => [.. (await Query(items, "", filter)).Hits.Select(x => x.Id)];

        // The URL item also counts as text. Hits come newest first: url (0 days), rich (5), text
        // (10).
        Assert.Equal([url.Id, rich.Id, text.Id], await Ids(new SearchFilter(ContentKind.Text)));
        Assert.Equal([image.Id], await Ids(new SearchFilter(ContentKind.Image)));
        Assert.Equal([url.Id], await Ids(new SearchFilter(ContentKind.Url)));
        // The test expects the image ahead of url, although both have age zero and url comes first
        // in the input.
        Assert.Equal([image.Id, url.Id], await Ids(new SearchFilter(SavedOnly: true)));
        Assert.Equal([image.Id], await Ids(new SearchFilter(PinnedOnly: true)));
        // Source matching ignores case: "notepad" finds "Notepad".
        Assert.Equal([text.Id], await Ids(new SearchFilter(Source: "notepad")));
        // Since three days ago keeps only the items copied 0 and 2 days ago.
        Assert.Equal([image.Id, url.Id, files.Id], await Ids(new SearchFilter(Since: Now.AddDays(-3))));
        Assert.Equal("recent", (await Query(items, "")).Hits[0].MatchKind);
        // File items are searchable by the paths they hold.
        Assert.Equal([files.Id], (await Query(items, "docs")).Hits.Select(x => x.Id));
    }

    [Fact]
    public async Task Coordinator_DiscardsResultsMadeStaleByANewerQueryOrALibraryChange()
    {
        var snapshot = new HistorySnapshot(1, [Item("alpha"), Item("beta")]);
        var service = new SearchService();
        var parked = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var events = new RecordingSink();
        var coordinator = new SearchCoordinator(service, () => snapshot, events);
        // The barrier parks only the first query before it publishes. TrySetResult succeeds once,
        // so the newer query passes straight through.
        service.Barrier = async (name, token) =>
        {
            Assert.Equal("search.before_publish", name);
            if (parked.TrySetResult()) await release.Task;
        };

        var older = coordinator.QueryAsync("alpha");
        await parked.Task;
        var newer = await coordinator.QueryAsync("beta");
        release.SetResult();

        // The older query finishes after the newer one, so the coordinator returns null for it.
        Assert.Null(await older);
        Assert.NotNull(newer);
        Assert.True(coordinator.IsCurrent(newer));
        // The coordinator reads the snapshot through the lambda, so swapping in version 2 makes
        // newer stale.
        snapshot = new HistorySnapshot(2, snapshot.Items);
        Assert.False(coordinator.IsCurrent(newer));
        // The first recorded event is the discarding of the older query, with reason
        // async.version_changed.
        Assert.Equal(("async.discarded", "async.version_changed"), (events.Events[0].Name, events.Events[0].Reason));
    }
}
