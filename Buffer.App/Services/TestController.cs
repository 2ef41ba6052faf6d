/*
 * Runs a file-based command channel for automated tests, driven by the window's dispatcher. Start
 * counts the lines already in commands.jsonl and skips them, publishes ready.json, and starts a
 * 100 ms timer. Each tick, Poll reads any newly completed lines and hands each one to ProcessAsync
 * without awaiting it. ProcessAsync parses the JSON, applies the command to the view model, the
 * host's hooks or the action handler, and appends one reply per command id to responses.jsonl. The
 * shared _processed counter is the only record of which lines have been consumed.
 */
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using Buffer.Core;
using Buffer.Storage;
using Buffer.Windows;

namespace Buffer.App.Services;

/// <summary>
/// Can only be built when test controls, an explicit profile root and a fixture source executable
/// are all configured; otherwise the constructor throws.
/// </summary>
internal sealed class TestController : IDisposable
{
    private readonly MainWindow _window;
    private readonly Func<AppHost?> _hostProvider;
    private readonly Func<UiActionRequest, Task<UiActionResult>> _actionHandler;
    private readonly string _directory;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Number of complete lines of commands.jsonl already consumed; the next command to run is at
    /// this index.
    /// </summary>
    private int _processed;
    private bool _disposed;
    /// <summary>
    /// Set when writing ready.json hit an IOException, so the next Poll tick retries the write.
    /// </summary>
    private bool _readyUpdatePending;
    /// <summary>
    /// Throws when no host exists. ProcessAsync catches that exception and replies
    /// test.operation_failed; the message text is not sent.
    /// </summary>
    private AppHost RequiredHost => _hostProvider() ?? throw new InvalidOperationException("storage.startup_failed");
    public TestController(AppOptions options, MainWindow window, Func<AppHost?> hostProvider, Func<UiActionRequest, Task<UiActionResult>> actionHandler)
    {
        if (!options.TestControls || !options.ExplicitProfileRoot || options.FixtureSourceExe is null)
        {
            throw new InvalidOperationException("diagnostics.test_controls_not_authorized");
        }
        _window = window;
        _hostProvider = hostProvider;
        _actionHandler = actionHandler;
        _directory = Path.Combine(options.ProfileRoot, "TestControl");
        // ready.json is rewritten after the first render, so it can report
        // firstRenderMilliseconds.
        _window.FirstRenderRecorded += UpdateReady;
        // Ticks run on the window's dispatcher, so Poll, ProcessAsync and their continuations
        // after each await run on the UI thread.
        _timer = new(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += Poll;
    }
    public void Start()
    {
        // Start must run before polling can find anything: it creates the TestControl folder that
        // all three channel files live in.
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, "commands.jsonl");
        if (File.Exists(path))
        {
            // Skips commands written before this process started. The count uses the same rule as
            // Poll: "a\nb\n" splits into 3 parts, so 2 lines are consumed. With "a\nb", the count
            // is 1, so "b" runs once its newline arrives. An empty file gives 0.
            _processed = Math.Max(0, File.ReadAllText(path, Encoding.UTF8).Split('\n').Length - 1);
        }
        UpdateReady();
        _timer.Start();
    }
    public void UpdateReady()
    {
        var host = _hostProvider();
        var ready = host?.IsReady == true;
        Directory.CreateDirectory(_directory);
        // The JSON goes to a temporary file and is then moved over ready.json. The final name
        // therefore only appears once the whole text has been written.
        var path = Path.Combine(_directory, "ready.json.tmp");
        try
        {
            // state is "error" with reason storage.startup_failed whenever there is no ready host.
            // storageScopedToTestProfile and inputHooksInstalled are always written as true.
            File.WriteAllText(path, JsonSerializer.Serialize(new { contractVersion = 1, ready, state = ready ? "ready" : "error", reasonCode = ready ? null : "storage.startup_failed", processId = Environment.ProcessId, firstRenderMilliseconds = _window.FirstRenderMilliseconds, storageScopedToTestProfile = true, inputHooksInstalled = true }));
            File.Move(path, Path.Combine(_directory, "ready.json"), true);
            _readyUpdatePending = false;
        }
        catch (IOException)
        {
            _readyUpdatePending = true;
        }
    }
    private void Poll(object? sender, EventArgs e)
    {
        // Dispose stops the timer, but a tick that is already queued still checks this flag.
        if (_disposed)
        {
            return;
        }
        if (_readyUpdatePending)
        {
            UpdateReady();
        }
        var path = Path.Combine(_directory, "commands.jsonl");
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            // A file larger than 16 MiB (16,777,216 bytes) is left unread on every tick, so no
            // further commands run.
            if (new FileInfo(path).Length > 16 * 1024 * 1024)
            {
                return;
            }
            var lines = File.ReadAllText(path, Encoding.UTF8).Split('\n');
            // The last split segment is never run: it is either empty or a line still being
            // written without its newline.
            while (_processed < lines.Length - 1)
            {
                // The counter moves past a line before that line runs, including blank lines. Each
                // command runs at most once, and its reply never blocks the loop. TrimEnd removes
                // the CR of CRLF-terminated lines.
                var line = lines[_processed++].TrimEnd('\r');
                if (line.Length > 0)
                {
                    _ = ProcessAsync(line);
                }
            }
        }
        catch (IOException)
        {
        }
    }
    private async Task ProcessAsync(string line)
    {
        // Replies for lines that fail before an id is read carry "invalid".
        string id = "invalid";
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            id = String(root, "id");
            // Ids must be 1 to 80 ASCII letters, digits, '-' or '_'. A missing id reads as "" and
            // is rejected. The rejection reaches the general catch and is replied as
            // test.operation_failed.
            if (id.Length is < 1 or > 80 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            {
                throw new InvalidDataException("test.id_invalid");
            }
            var command = String(root, "command");
            // While the profile is busy, only snapshot, release, barrier_status and shutdown run,
            // so a test can still inspect state, free held barriers or exit. Anything else gets
            // operation.busy.
            if (_window.IsProfileBusy && command is not "snapshot" and not "release" and not "barrier_status" and not "shutdown")
            {
                Reply(id, false, "operation.busy");
                return;
            }
            object? result;
            switch (command)
            {
                case "snapshot":
                    result = Snapshot();
                    break;
                case "ui_environment":
                {
                    var checks = _window.VerifyUiEnvironment();
                    var present = Path.Combine(_directory, "availability-present.fixture");
                    // A new GUID-based name means this path has never been created, so the probe
                    // should report "missing".
                    var missing = Path.Combine(_directory, "availability-missing-" + Guid.NewGuid().ToString("N") + ".fixture");
                    var presentDirectory = Path.Combine(_directory, "availability-present-directory");
                    Directory.CreateDirectory(presentDirectory);
                    await File.WriteAllTextAsync(present, "synthetic");
                    // The probe results are read by index, so they follow this input order:
                    // present file, missing file, UNC path, existing directory.
                    var availability = await FileAvailabilityProbe.CheckAsync(new[] { present, missing, @"\\invalid.example\share\file.txt", presentDirectory }, CancellationToken.None);
                    checks["local_file_exists"] = availability[0].Status == "exists";
                    checks["missing_local_file_marked"] = availability[1].Status == "missing";
                    checks["unc_file_unchecked"] = availability[2].Status == "unchecked";
                    checks["local_directory_exists"] = availability[3].Status == "exists";
                    result = new
                    {
                        checks,
                        screens = System.Windows.Forms.Screen.AllScreens.Length,
                    };
                    break;
                }
                case "scroll":
                    // A missing offset passes null. A non-numeric offset makes GetDouble throw,
                    // which is replied as test.operation_failed.
                    result = _window.TestListScroll(root.TryGetProperty("offset", out var offset) ? offset.GetDouble() : null);
                    break;
                case "query":
                    _window.ViewModel.SearchQuery = String(root, "text");
                    result = new { success = true };
                    break;
                case "select":
                {
                    // cardId wins; item_id is only used when cardId is absent or not a string.
                    var cardId = String(root, "cardId", String(root, "item_id"));
                    var card = _window.ViewModel.Cards.FirstOrDefault(x => x.Id == cardId) ?? throw new InvalidOperationException("test.card_missing");
                    _window.ViewModel.SelectedCard = card;
                    result = new { cardId = card.Id };
                    break;
                }
                case "mode":
                    _window.ViewModel.LayoutMode = String(root, "mode");
                    result = new { mode = _window.ViewModel.LayoutMode };
                    break;
                case "filter":
                    // Each filter property is applied only if present. A JSON null kind or source
                    // becomes "all". A non-boolean flag or a non-integer periodDays throws.
                    if (root.TryGetProperty("kind", out var kind))
                    {
                        _window.ViewModel.Filter = kind.GetString() ?? "all";
                    }
                    if (root.TryGetProperty("savedOnly", out var saved))
                    {
                        _window.ViewModel.SavedOnly = saved.GetBoolean();
                    }
                    if (root.TryGetProperty("pinnedOnly", out var pinned))
                    {
                        _window.ViewModel.PinnedOnly = pinned.GetBoolean();
                    }
                    if (root.TryGetProperty("source", out var source))
                    {
                        _window.ViewModel.SourceFilter = source.GetString() ?? "all";
                    }
                    if (root.TryGetProperty("periodDays", out var period))
                    {
                        _window.ViewModel.PeriodDays = period.GetInt32();
                    }
                    result = new { success = true };
                    break;
                case "pause":
                    _window.ViewModel.Paused = Boolean(root, "paused");
                    result = new { paused = _window.ViewModel.Paused };
                    break;
                case "settings":
                    // Absent settings pass null, so they can be left unchanged. NullableBoolean
                    // throws for any present value that is not true or false.
                    _window.ApplyTestSettings(NullableBoolean(root, "saveAll"), NullableBoolean(root, "rejectUnknown"),
                        NullableBoolean(root, "correctLayout"), NullableBoolean(root, "fuzzy"), NullableBoolean(root, "suggestions"),
                        NullableBoolean(root, "diagnostic"), root.TryGetProperty("excludedExecutables", out var apps) ? JsonSerializer.Deserialize<string[]>(apps) : null, Optional(root, "hotkey"));
                    result = new { success = true };
                    break;
                case "hold":
                    // Hold, release and barrier_status act on named barriers in the host's hooks.
                    // release and barrier_status are allowed while busy, so a held operation can
                    // be released and inspected.
                    RequiredHost.Hooks.Hold(String(root, "name"));
                    result = new { held = true };
                    break;
                case "release":
                    RequiredHost.Hooks.Release(String(root, "name"));
                    result = new { released = true };
                    break;
                case "barrier_status":
                    result = new { barriers = RequiredHost.Hooks.BarrierStatus };
                    break;
                // Each flag is changed only if its property is present; the others keep their
                // earlier values.
                case "flags":
                    if (root.TryGetProperty("failWrites", out var failWrites))
                    {
                        RequiredHost.Hooks.FailWrites = failWrites.GetBoolean();
                    }
                    if (root.TryGetProperty("captureBusy", out var captureBusy))
                    {
                        RequiredHost.Hooks.CaptureBusy = captureBusy.GetBoolean();
                    }
                    if (root.TryGetProperty("unknownSource", out var unknownSource))
                    {
                        RequiredHost.Hooks.UnknownSource = unknownSource.GetBoolean();
                    }
                    if (root.TryGetProperty("denyInput", out var denyInput))
                    {
                        RequiredHost.Hooks.DenyInput = denyInput.GetBoolean();
                    }
                    result = new { success = true };
                    break;
                case "assert_fixture":
                    result = new { matched = await AssertFixtureAsync(String(root, "path"), Boolean(root, "subset")) };
                    break;
                case "command":
                {
                    var action = String(root, "action");
                    // The target card defaults to the current selection, and to "" when nothing is
                    // selected.
                    var cardId = String(root, "cardId", _window.ViewModel.SelectedCard?.Id ?? "");
                    var response = await _actionHandler(new UiActionRequest(action, cardId, Boolean(root, "plainText"),
                        Optional(root, "format"), Optional(root, "scope"), Optional(root, "value") ?? Optional(root, "path"), Boolean(root, "confirmed"), Boolean(root, "saveAll")));
                    _window.ViewModel.Message = response.Message;
                    // These replies are sent here with result { handled = true }. A failure with
                    // no reason code from the handler is reported as operation.rejected.
                    Reply(id, response.Success, response.ReasonCode ?? (response.Success ? null : "operation.rejected"), new { handled = true });
                    return;
                }
                case "recoveryRestore":
                {
                    var response = await _actionHandler(new UiActionRequest("recover", null, false, null, null, String(root, "path"), Boolean(root, "confirmed"), false));
                    // Restores from the given path through the "recover" action. A failure with no
                    // reason code is reported as recovery.failed.
                    Reply(id, response.Success, response.ReasonCode ?? (response.Success ? null : "recovery.failed"), new { handled = true });
                    return;
                }
                case "cancel":
                    RequiredHost.Transfers.Cancel();
                    result = new { cancelled = true };
                    break;
                case "shutdown":
                    // The reply is appended before the exit is queued. BeginInvoke runs the exit
                    // only after this method has returned to the dispatcher.
                    Reply(id, true, null, new { shuttingDown = true });
                    _window.Dispatcher.BeginInvoke(() => _window.ExitApplication(0, true));
                    return;
                default:
                    throw new InvalidOperationException("test.command_unknown");
            }
            Reply(id, true, null, result);
        }
        catch (OperationCanceledException)
        {
            Reply(id, false, "operation.cancelled");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Reply(id, false, exception is JsonException ? "test.request_invalid" : "test.operation_failed");
        }
    }
    private object Snapshot()
    {
        var host = _hostProvider();
        // With no host, the snapshot reports version 0, no items and state "error".
        var snapshot = host?.Snapshot ?? new HistorySnapshot(0, []);
        return new
        {
            version = snapshot.Version,
            state = host?.IsReady == true ? "ready" : "error",
            mode = _window.ViewModel.LayoutMode,
            selectedCardId = _window.ViewModel.SelectedCard?.Id,
            visibleCardIds = _window.ViewModel.VisibleItems.Select(x => x.Id).ToArray(),
            searching = _window.ViewModel.IsSearching,
            items = snapshot.Items.Select(x => new { id = x.Id, kind = x.Kind.ToString(), saved = x.IsSaved, pinned = x.IsPinned, copyCount = x.CopyCount, useCount = x.UseCount, byteCount = x.Content.ByteCount }).ToArray(),
        };
    }
    private async Task<bool> AssertFixtureAsync(string path, bool subset)
    {
        var bytes = await File.ReadAllBytesAsync(Path.GetFullPath(path));
        using var document = JsonDocument.Parse(bytes);
        // A fixture can be either a bare array of items or an object whose "items" property holds
        // that array.
        var items = document.RootElement.ValueKind is JsonValueKind.Object ? document.RootElement.GetProperty("items") : document.RootElement;
        var expected = items.Deserialize<HistoryItem[]>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        var actual = RequiredHost.Snapshot;
        // Without subset the item counts must match exactly. With subset the live history may hold
        // extra items.
        if (!subset && actual.Items.Count != expected.Length)
        {
            return false;
        }
        foreach (var item in expected)
        {
            // Each expected item is paired with the first live item whose payload matches. That
            // item's saved and pinned flags and its copy and use counts must then all be equal.
            var match = actual.Items.FirstOrDefault(x => PayloadEquals(x.Content, item.Content));
            if (match is null || match.IsSaved != item.IsSaved || match.IsPinned != item.IsPinned || match.CopyCount != item.CopyCount || match.UseCount != item.UseCount)
            {
                return false;
            }
        }
        return true;
    }
    private static bool PayloadEquals(ClipboardPayload actual, ClipboardPayload expected)
    {
        // The payload's own ContentEquals is tried first. The per-format comparison below only
        // runs when it reports a difference.
        if (actual.ContentEquals(expected))
        {
            return true;
        }
        if (actual.Representations.Count != expected.Representations.Count)
        {
            return false;
        }
        foreach (var representation in expected.Representations)
        {
            // SingleOrDefault throws if the live payload has the same format twice; that fails the
            // command rather than returning false.
            var match = actual.Representations.SingleOrDefault(x => x.Format == representation.Format);
            if (match is null)
            {
                return false;
            }
            // PNGs are compared by decoded pixels, so two different encodings of the same image
            // still match.
            if (representation.Format == "image/png")
            {
                if (!PngPixelsEqual(match.Data, representation.Data))
                {
                    return false;
                }
            }
            else if (!match.Data.AsSpan().SequenceEqual(representation.Data))
            {
                return false;
            }
        }
        return true;
    }
    private static bool PngPixelsEqual(byte[] actual, byte[] expected)
    {
        var actualImage = PreviewCache.Decode(actual, 0);
        var expectedImage = PreviewCache.Decode(expected, 0);
        if (actualImage.PixelWidth != expectedImage.PixelWidth || actualImage.PixelHeight != expectedImage.PixelHeight)
        {
            return false;
        }
        // Both images are converted to 32-bit BGRA so the byte comparison does not depend on the
        // source pixel format.
        var actualConverted = new System.Windows.Media.Imaging.FormatConvertedBitmap(actualImage, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var expectedConverted = new System.Windows.Media.Imaging.FormatConvertedBitmap(expectedImage, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Four bytes per pixel: a 10x3 image gives a stride of 40 and a 120-byte buffer. checked
        // turns an overflow into an exception, which fails the command.
        var stride = checked(actualImage.PixelWidth * 4);
        var actualPixels = new byte[checked(stride * actualImage.PixelHeight)];
        // The dimensions were checked equal above, so one size and stride fit both images.
        var expectedPixels = new byte[actualPixels.Length];
        actualConverted.CopyPixels(actualPixels, stride, 0);
        expectedConverted.CopyPixels(expectedPixels, stride, 0);
        return actualPixels.AsSpan().SequenceEqual(expectedPixels);
    }
    private void Reply(string id, bool success, string? reason, object? result = null)
    {
        // Commands still in flight when Dispose runs write nothing.
        if (_disposed)
        {
            return;
        }
        var path = Path.Combine(_directory, "responses.jsonl");
        // Each reply is one JSON line: id, success, reason and an optional result. UTF-8 without a
        // BOM keeps appended lines free of stray marker bytes.
        File.AppendAllText(path, JsonSerializer.Serialize(new { id, success, reason, result }) + Environment.NewLine, new UTF8Encoding(false));
    }
    /// <summary>
    /// Returns the fallback when the property is absent or not a JSON string, for example a number.
    /// </summary>
    private static string String(JsonElement value, string name, string fallback = "") => value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() ?? fallback : fallback;
    private static string? Optional(JsonElement value, string name) => value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    /// <summary>
    /// Only a literal JSON true counts; absent, false or any other type reads as false.
    /// </summary>
    private static bool Boolean(JsonElement value, string name) => value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.True;
    /// <summary>
    /// null only when absent. A present value that is not true or false makes GetBoolean throw.
    /// </summary>
    private static bool? NullableBoolean(JsonElement value, string name) => value.TryGetProperty(name, out var property) ? property.GetBoolean() : null;
    public void Dispose()
    {
        // Set first, so a tick or reply that runs during teardown sees it and does nothing.
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= Poll;
        _window.FirstRenderRecorded -= UpdateReady;
    }
}
