/*
 * Records one history entry: its payload, title, copy and use counters, saved and pinned flags,
 * and timestamps. New items start with one copy, content version 1 and UTC creation time.
 */
using System.Text.Json.Serialization;

namespace Buffer.Core;

public sealed record HistoryItem
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public ClipboardPayload Content { get; init; } = new();
    public string Title { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastCopiedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastUsedAt { get; init; }
    public long CopyCount { get; init; } = 1;
    public long UseCount { get; init; }
    public bool IsSaved { get; init; }
    public bool IsPinned { get; init; }
    public long PinOrder { get; init; }
    public long ContentVersion { get; init; } = 1;

    [JsonIgnore]
    public ContentKind Kind => Content.Kind;

    /// <summary>
    /// The payload's bytes are cloned too, so the copy shares no arrays with this item.
    /// </summary>
    public HistoryItem DeepCopy() => this with { Content = Content.DeepCopy() };
}
