/*
 * Pairs a version number with the history items it covers.
 */
namespace Buffer.Core;

public sealed record HistorySnapshot(long Version, IReadOnlyList<HistoryItem> Items);
