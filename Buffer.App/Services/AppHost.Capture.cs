using Buffer.Core;

namespace Buffer.App.Services;

internal sealed partial class AppHost
{
    /// <summary>
    /// Stores one captured payload and reports it as accepted or deduplicated. A payload the store
    /// refuses is reported as skipped; cancellation at shutdown stays quiet. This is called on the
    /// clipboard's thread, whose dispatcher QuiesceAsync shuts down, so the store runs on the pool
    /// and nothing here resumes on that thread.
    /// </summary>
    private async Task CapturePayloadAsync(ClipboardPayload payload)
    {
        try
        {
            var item = await Task.Run(() => Store.CaptureAsync(payload, RuntimeSettings.SaveAllHistory, _lifetime.Token)).ConfigureAwait(false);
            // A new item counts its first copy; a repeated copy of stored content counts more.
            Events.Emit(item.CopyCount > 1 ? "capture.deduplicated" : "capture.accepted", "success", null, new Dictionary<string, object?>
            {
                ["kind"] = item.Kind.ToString(),
                ["format_kinds"] = payload.Representations.Select(x => x.Format).ToArray(),
                ["byte_count"] = payload.ByteCount,
                ["item_id"] = item.Id
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (Volatile.Read(ref _disposed) != 0 || _lifetime.IsCancellationRequested) return;
            var code = exception is HistoryOperationException typed ? typed.Code : exception.Message;
            Events.Emit("capture.skipped", "rejected",
                code.Contains("limit", StringComparison.Ordinal) || code == "history.protected_quota" ? "capture.limit_exceeded"
                : code.StartsWith("content.", StringComparison.Ordinal) ? "capture.unsupported" : "storage.commit_failed",
                new Dictionary<string, object?> { ["sequence_status"] = "current" });
        }
    }
}
