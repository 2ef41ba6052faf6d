/*
 * Default recovery payload: a fixed format tag, version 1, the current UTC time and an empty
 * HistorySnapshot.
 */
using System.Text.Json;

namespace Buffer.Core;

public sealed record RecoveryDocument
{
    public string Format { get; init; } = "buffer.recovery";
    public int Version { get; init; } = 1;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public HistorySnapshot Snapshot { get; init; } = new(0, []);
}
