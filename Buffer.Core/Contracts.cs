using System;
using System.Collections.Generic;

namespace Buffer.Core;

/// <summary>Filters applied to library listings.</summary>
public sealed record SearchFilter(
    ContentKind? Kind = null,
    bool SavedOnly = false,
    bool PinnedOnly = false,
    string? Source = null,
    DateTimeOffset? Since = null);

/// <summary>A single search hit with its ranking.</summary>
public sealed record SearchHit(Guid Id, string MatchKind, int Rank);

/// <summary>Result of a search query, tagged with library and request versions.</summary>
public sealed record SearchResult(
    long LibraryVersion,
    long RequestVersion,
    IReadOnlyList<SearchHit> Hits,
    IReadOnlyList<string> Suggestions);

/// <summary>Rectangle of a window.</summary>
public sealed record WindowBounds(double Left, double Top, double Width, double Height);

/// <summary>Application settings.</summary>
public sealed record AppSettings
{
    public LayoutMode Layout { get; init; }
    public ThemeMode Theme { get; init; }
    public bool AlwaysOnTop { get; init; }
    public bool SaveAllHistory { get; init; }
    public bool Paused { get; init; }
    public bool RejectUnknownSource { get; init; }
    /// <summary>
    /// These three default to true when not set; the other flags default to false.
    /// </summary>
    public bool CorrectLayout { get; init; } = true;
    public bool FuzzySearch { get; init; } = true;
    public bool Suggestions { get; init; } = true;
    /// <summary>
    /// Defaults to an empty list rather than null, so it can be enumerated without a null check
    /// when no value is set.
    /// </summary>
    public IReadOnlyList<string> ExcludedExecutables { get; init; } = System.Array.Empty<string>();
    public string Hotkey { get; init; } = "Ctrl+Alt+V";
    /// <summary>
    /// Null until a position is set.
    /// </summary>
    public WindowBounds? CompactBounds { get; init; }
    public WindowBounds? PreviewBounds { get; init; }
}

/// <summary>Event sink that discards all events.</summary>
public sealed class NullEventSink : IEventSink
{
    /// <summary>
    /// Ignores every argument and has no effect, so it can fill any IEventSink slot where events
    /// should be dropped.
    /// </summary>
    public void Emit(
        string eventName,
        string outcome = "success",
        string? reasonCode = null,
        IReadOnlyDictionary<string, object?>? fields = null)
    {
    }
}
