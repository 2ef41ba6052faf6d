/*
 * Builds a cached index of normalized text and distinct words for each history item in a snapshot,
 * then ranks items against a query on a thread-pool task. QueryAsync rebuilds the cache whenever
 * its version differs from the snapshot's. Filters drop items by kind, flags, source and date, and
 * Rank assigns a match tier from exact to fuzzy. Results are sorted with pinned items first and
 * carry prefix suggestions drawn from the indexed words.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Buffer.Core;

namespace Buffer.Search;

public sealed class SearchService
{
    /// <summary>
    /// Replaced as a whole and read once per query, so a row set and its version always arrive
    /// together.
    /// </summary>
    private Index? _index;
    private static readonly Regex Words = new(@"[\p{L}\p{N}_-]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Both strings have 32 characters, and character i in one pairs with character i in the other.
    /// </summary>
    private const string EnglishKeys = "qwertyuiop[]asdfghjkl;'zxcvbnm,.";
    private const string RussianKeys = "йцукенгшщзхъфывапролджэячсмитьбю";
    public Func<string, CancellationToken, Task>? Barrier { get; set; }

    private sealed record Indexed(HistoryItem Item, string FullText, string[] Words);
    private sealed record Index(long Version, IReadOnlyList<Indexed> Items);

    public void BuildIndex(HistorySnapshot snapshot)
    {
        var rows = snapshot.Items.Select(item =>
        {
            // Positive-width representations add their sizes, so a 1920×1080 entry adds "1920
            // 1080" and a query of "1920" can match it.
            var text = Normalize(string.Join(' ',
                item.Title,
                item.Content.Text,
                string.Join(' ', item.Content.FilePaths),
                item.Content.Source ?? "",
                string.Join(' ', item.Content.Representations.Where(x => x.Width > 0).Select(x => $"{x.Width} {x.Height}"))));
            return new Indexed(item, text, Words.Matches(text).Select(x => x.Value).Distinct(StringComparer.Ordinal).ToArray());
        }).ToArray();
        Volatile.Write(ref _index, new Index(snapshot.Version, rows));
    }

    public async Task<SearchResult> QueryAsync(
        HistorySnapshot snapshot,
        string query,
        SearchFilter? filter = null,
        long requestVersion = 0,
        SearchOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new();
        filter ??= new();
        var index = Volatile.Read(ref _index);
        // A null cache also fails this test and is built here.
        if (index?.Version != snapshot.Version)
        {
            BuildIndex(snapshot);
            index = Volatile.Read(ref _index);
        }

        // A concurrent query may overwrite the cache with another snapshot in between, so the rows
        // are then built privately and the cache is left alone.
        if (index!.Version != snapshot.Version)
            index = new(snapshot.Version, CreateRows(snapshot));
        var result = await Task.Run(() => Query(index.Items, snapshot.Version, requestVersion, query, filter, options, cancellationToken), cancellationToken);
        if (Barrier is not null)
            await Barrier("search.before_publish", cancellationToken);
        // Checked after the barrier, so a request cancelled during it throws instead of returning.
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    private static IReadOnlyList<Indexed> CreateRows(HistorySnapshot snapshot)
    {
        var service = new SearchService();
        service.BuildIndex(snapshot);
        return service._index!.Items;
    }

    private static SearchResult Query(
        IReadOnlyList<Indexed> source,
        long libraryVersion,
        long requestVersion,
        string query,
        SearchFilter filter,
        SearchOptions options,
        CancellationToken cancellationToken)
    {
        var q = Normalize(query.Trim());
        // With layout correction off, alternate equals q, so the layout tier never fires.
        var alternate = options.CorrectLayout ? Normalize(SwapLayout(query.Trim())) : q;
        var scored = new List<(Indexed Item, int Rank)>();
        foreach (var row in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = row.Item;
            // A Text filter also admits RichText and Url items.
            if (filter.Kind is { } kind && item.Kind != kind && !(kind == ContentKind.Text && item.Kind is ContentKind.RichText or ContentKind.Url))
                continue;
            // && binds tighter than ||, so each flag is tested with its own item property.
            if (filter.SavedOnly && !item.IsSaved || filter.PinnedOnly && !item.IsPinned)
                continue;
            if (filter.Source is not null && !string.Equals(item.Content.Source, filter.Source, StringComparison.OrdinalIgnoreCase))
                continue;
            if (filter.Since is { } since && item.LastCopiedAt < since)
                continue;
            // An empty query ranks every item that passes the filters as 0, so all of them are
            // listed.
            var rank = Rank(row, q, alternate, options);
            if (rank >= 0)
                scored.Add((row, rank));
        }

        // Pinned items come first in PinOrder. With a query, the rest sort by rank, then latest
        // use (never used counts as oldest), then use count. Without a query they sort by
        // LastCopiedAt. Id breaks the remaining ties.
        var items = scored.OrderByDescending(x => x.Item.Item.IsPinned).ThenBy(x => x.Item.Item.IsPinned ? x.Item.Item.PinOrder : 0).ThenBy(x => q.Length == 0 ? 0 : x.Rank).ThenByDescending(x => q.Length == 0 ? x.Item.Item.LastCopiedAt : x.Item.Item.LastUsedAt ?? DateTimeOffset.MinValue).ThenByDescending(x => q.Length == 0 ? 0 : x.Item.Item.UseCount).ThenBy(x => x.Item.Item.Id).ToArray();
        var kinds = new[] { "exact", "prefix", "substring", "layout", "fuzzy" };
        var hits = items.Select(x => new SearchHit(x.Item.Item.Id, q.Length == 0 ? "recent" : kinds[x.Rank], x.Rank)).ToArray();
        // Suggestions are drawn from every indexed row, including filtered ones. Up to 8 words
        // that strictly extend q are kept, in ordinal order.
        var suggestions = q.Length == 0 || !options.Suggestions ? [] : source.SelectMany(x => x.Words).Where(x => x.StartsWith(q, StringComparison.Ordinal) && x.Length > q.Length).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(8).ToArray();
        return new(libraryVersion, requestVersion, hits, suggestions);
    }

    private static int Rank(Indexed row, string q, string alternate, SearchOptions options)
    {
        if (q.Length == 0)
            return 0;
        // Besides a whole word, the tier also accepts the entire joined text, or the normalized
        // text or title alone, equalling q.
        if (row.FullText == q || row.Words.Contains(q, StringComparer.Ordinal) || Normalize(row.Item.Content.Text) == q || Normalize(row.Item.Title) == q)
            return 0;
        if (row.Words.Any(x => x.StartsWith(q, StringComparison.Ordinal)))
            return 1;
        if (row.FullText.Contains(q, StringComparison.Ordinal))
            return 2;
        if (alternate != q && row.FullText.Contains(alternate, StringComparison.Ordinal))
            return 3;
        // Fuzzy matching needs at least four characters, so "cofee" can match "coffee" at distance
        // 1.
        if (options.Fuzzy && q.Length >= 4 && options.MaximumEditDistance > 0 && row.Words.Any(x => WithinDistance(x, q, options.MaximumEditDistance)))
            return 4;
        return -1;
    }

    /// <summary>
    /// Folding ё to е lets "ёлка" and "елка" match.
    /// </summary>
    public static string Normalize(string text) => text.Normalize(NormalizationForm.FormKC).ToLower(CultureInfo.InvariantCulture).Replace('ё', 'е');

    /// <summary>
    /// Characters found in neither key string pass through lowercased, so "ghbdtn" becomes
    /// "привет".
    /// </summary>
    public static string SwapLayout(string text)
    {
        var b = new StringBuilder(text.Length);
        var lower = text.ToLowerInvariant();
        foreach (var c in lower)
        {
            var i = EnglishKeys.IndexOf(c);
            var r = RussianKeys.IndexOf(c);
            b.Append(i >= 0 ? RussianKeys[i] : r >= 0 ? EnglishKeys[r] : c);
        }
        return b.ToString();
    }

    /// <summary>
    /// Levenshtein distance is computed with two rolling rows, returning false early once a whole
    /// row exceeds maximum.
    /// </summary>
    private static bool WithinDistance(string a, string b, int maximum)
    {
        if (Math.Abs(a.Length - b.Length) > maximum)
            return false;
        var p = Enumerable.Range(0, b.Length + 1).ToArray();
        var c = new int[b.Length + 1];
        for (var i = 1; i <= a.Length; i++)
        {
            c[0] = i;
            var minimum = i;
            for (var j = 1; j <= b.Length; j++)
            {
                c[j] = Math.Min(Math.Min(c[j - 1] + 1, p[j] + 1), p[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                minimum = Math.Min(minimum, c[j]);
            }
            if (minimum > maximum)
                return false;
            (p, c) = (c, p);
        }
        // After the final swap, p holds the last computed row.
        return p[^1] <= maximum;
    }
}
