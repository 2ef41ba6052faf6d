/*
 * Hosts the application's runtime. It connects the history store, repository, cryptography,
 * search, preview cache and transfer controller to the main window, then routes UI actions,
 * clipboard captures and preview requests through them. The constructor only builds these pieces
 * and subscribes to window and store events. InitializeAsync opens the store, marks the host ready
 * and then starts the clipboard, paste and hotkey services. Store snapshots land in a lock-guarded
 * field that search and actions read, and they reach the view model on the dispatcher only if they
 * are still the newest. Background tasks are kept in sets so that QuiesceAsync can stop capture
 * and wait for them before Dispose tears everything down.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using Buffer.Core;
using Buffer.Core.Diagnostics;
using Buffer.Search;
using Buffer.Storage;
using Buffer.Windows;
using EventLog = Buffer.Core.Diagnostics.EventLog;

namespace Buffer.App.Services;

internal sealed partial class AppHost : IDisposable
{
    private readonly AppOptions _options;
    private readonly UiSettings _uiSettings;
    private readonly MainWindow _window;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly PreviewCache _previews;
    private readonly TransferController _transfers;
    private readonly LibraryCryptography _cryptography;
    private readonly LibraryRepository _repository;
    private readonly SearchService _searchService;
    private readonly SearchCoordinator _search;
    /// <summary>
    /// Guards _snapshot so that any thread reads a whole snapshot, and so that OnSnapshot can
    /// compare and replace versions in one step.
    /// </summary>
    private readonly object _snapshotSync = new();
    /// <summary>
    /// Starts at version 0 with no items, so the first store snapshot always replaces it.
    /// </summary>
    private HistorySnapshot _snapshot = new(0, []);
    /// <summary>
    /// Accessed through Volatile because the clipboard service reads it through a delegate, not
    /// only on the UI thread.
    /// </summary>
    private AppSettings _runtimeSettings;
    private ClipboardService? _clipboard;
    private HotkeyService? _hotkey;
    private PasteService? _paste;
    /// <summary>
    /// The window the hotkey was pressed over; paste sends its command there. Opening the panel by
    /// any other trigger resets it to Empty.
    /// </summary>
    private WindowIdentity? _pasteTarget;
    /// <summary>
    /// Set only after the store has initialized; until then HandleCoreAsync refuses every action
    /// except diagnostics.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// 0 while live and 1 after Dispose; it is an int so that Interlocked.Exchange can make Dispose
    /// run once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Card id and content version pairs that have a preview load in flight, so repeated requests
    /// for the same version start only one load.
    /// </summary>
    private readonly HashSet<(Guid Id, long Version)> _previewPending = [];
    private readonly object _pendingSync = new();
    /// <summary>
    /// Action and cleanup tasks, capture tasks and preview tasks. Track removes each task when it
    /// completes, and QuiesceAsync awaits whatever remains. _pendingSync guards all three sets.
    /// </summary>
    private readonly HashSet<Task> _operations = [], _captures = [], _previewWork = [];
    /// <summary>
    /// Cancels preview and file-availability work. QuiesceAsync cancels it, and StartPlatform
    /// replaces it so previews work again after a restart.
    /// </summary>
    private CancellationTokenSource _previewCancellation = new();
    /// <summary>
    /// Gate for clipboard captures and hotkey toggling: false before StartPlatform and after
    /// QuiesceAsync or Dispose.
    /// </summary>
    private bool _acceptCapture;

    public ResourceLimits Limits { get; }
    public EventLog Events { get; }
    public HistoryStore Store { get; }
    public TestHooks? Hooks { get; }
    public bool IsReady => _ready;
    public CancellationToken ShutdownToken => _lifetime.Token;
    public TransferController Transfers => _transfers;
    public Func<UiActionRequest, Task<UiActionResult>>? TransferHandler { get; set; }

    public HistorySnapshot Snapshot
    {
        get { lock (_snapshotSync) return _snapshot; }
    }

    /// <summary>
    /// Limits are read first because the event log, repository, store and preview cache all take
    /// them. The final UpdateSettings call applies the initial search options and diagnostic flag;
    /// clipboard and hotkey are still null then, so their parts are skipped.
    /// </summary>
    public AppHost(AppOptions options, UiSettings settings, MainWindow window)
    {
        _options = options;
        _uiSettings = settings;
        _window = window;
        Limits = ReadLimits(options.ProfileRoot);
        // Diagnostic logging is on when either diagnostic mode or test controls are enabled.
        Events = new EventLog(options.ProfileRoot, Limits.MaxLogBytes, settings.DiagnosticMode || options.TestControls);
        Hooks = options.TestControls ? new TestHooks() : null;
        if (Hooks is not null) Hooks.AllowedSourceExecutable = options.FixtureSourceExe;
        _runtimeSettings = window.RuntimeSettings;
        _cryptography = new LibraryCryptography(options.ProfileRoot, new DpapiDataProtector());
        _repository = new LibraryRepository(options.ProfileRoot, _cryptography, Limits, Events, Hooks);
        // The store's limit events pass through PolicyEvents; the callback posts its message
        // through the dispatcher, and only while the host is not disposed.
        Store = new HistoryStore(_repository, Limits, new PolicyEvents(Events, () =>
        {
            if (Volatile.Read(ref _disposed) == 0) _window.Dispatcher.BeginInvoke(() => _window.ViewModel.Message = "Обычные карточки очищены по настроенным лимитам. Сохранённые и закреплённые не затронуты.");
        }));
        Store.Changed += OnSnapshot;
        _searchService = new SearchService();
        if (Hooks is not null)
            _searchService.Barrier = Hooks.ReachAsync;
        _search = new SearchCoordinator(_searchService, () => Snapshot, Events);
        _previews = new PreviewCache(Limits.MaxPreviewCacheBytes, Hooks);
        _transfers = new TransferController(this, window, options, _cryptography);
        TransferHandler = _transfers.HandleAsync;
        _window.ActionHandler = HandleAsync;
        _window.RuntimeSettingsChanged += UpdateSettings;
        _window.PanelVisibilityChanged += PanelVisibility;
        // The view model's searches go through the coordinator, which reads the current Snapshot,
        // and its preview requests go through LoadPreviewAsync so they are tracked.
        _window.ViewModel.AttachProduction((query, filter, searchOptions, token) => _search.QueryAsync(query, filter, searchOptions, token), LoadPreviewAsync, Events);
        UpdateSettings();
    }

    public async Task InitializeAsync(bool startPlatform = true)
    {
        try
        {
            await Store.InitializeAsync(_lifetime.Token);
            _ready = true;
            await _transfers.CleanupAsync();
            if (startPlatform) StartPlatform();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // _ready tells which step failed: false means the store never opened, true means a
            // later step such as transfer cleanup or platform start threw while the library stayed
            // usable.
            _window.ViewModel.StatusOverride = _ready ? "● Сбор недоступен" : "● Библиотека недоступна";
            _window.ViewModel.Message = (_ready
                ? "Не удалось запустить сбор. Сохранённая библиотека доступна. "
                : "Не удалось открыть библиотеку. Исходные файлы сохранены. ") + $"Создайте обезличенный отчёт в настройках. Код: {SafeCode(exception)}";
            // Only the exception type name is logged, not its message; OutOfMemoryException is not
            // caught and propagates.
            Events.Emit("operation.failed", "error", "storage.read_failed",
                new Dictionary<string, object>
                {
                    ["operation_kind"] = "startup",
                    ["error_code"] = exception.GetType().Name,
                    ["recoverable"] = true,
                });
        }
    }

    /// <summary>
    /// Can run again after QuiesceAsync. The capture handler is subscribed and the gate opened
    /// before Start, so payloads captured right after Start are accepted. The hotkey callback runs
    /// on the dispatcher and toggles the panel, recording the target window only when it shows the
    /// panel.
    /// </summary>
    public void StartPlatform()
    {
        if (_previewCancellation.IsCancellationRequested)
        {
            _previewCancellation.Dispose(); _previewCancellation = new();
        }
        _window.ViewModel.StatusOverride = null;
        _paste = new PasteService(Events, Hooks);
        // The clipboard service reads settings through this delegate on each use, so
        // UpdateSettings changes apply without recreating it.
        _clipboard = new ClipboardService(Limits, () => Volatile.Read(ref _runtimeSettings), Events, Hooks);
        _clipboard.PayloadCaptured += OnCaptured;
        Volatile.Write(ref _acceptCapture, true);
        _clipboard.Start();
        _window.ViewModel.CaptureAvailable = true;
        _pasteTarget = WindowIdentity.Empty;
        _hotkey = new HotkeyService(target => _window.Dispatcher.BeginInvoke(() =>
        {
            // Presses that arrive after dispose or while capture is gated off do nothing.
            if (Volatile.Read(ref _disposed) != 0 || !Volatile.Read(ref _acceptCapture)) return;
            if (_window.IsVisible) _window.HidePanel();
            else
            {
                _pasteTarget = target;
                _window.ShowPanel("hotkey");
            }
        }), Events);
        RegisterHotkey();
    }

    public AppSettings RuntimeSettings => Volatile.Read(ref _runtimeSettings);

    /// <summary>
    /// Compares the previous and current settings so that hotkey registration and view refresh
    /// happen only when their own settings changed.
    /// </summary>
    private void UpdateSettings()
    {
        var previous = Volatile.Read(ref _runtimeSettings);
        var current = _window.RuntimeSettings;
        Volatile.Write(ref _runtimeSettings, current);
        _window.ViewModel.SearchOptions = new SearchOptions(current.CorrectLayout, current.FuzzySearch, current.Suggestions, 1);
        Events.Diagnostic = _uiSettings.DiagnosticMode || _options.TestControls;
        _clipboard?.UpdatePolicy();
        // Before StartPlatform _hotkey is null, and StartPlatform registers the current hotkey
        // itself.
        if (previous.Hotkey != current.Hotkey && _hotkey is not null) RegisterHotkey();
        // Only the three search-affecting flags trigger a refresh; other setting changes just
        // update the stored options.
        if (previous.CorrectLayout != current.CorrectLayout || previous.FuzzySearch != current.FuzzySearch ||
            previous.Suggestions != current.Suggestions) _window.ViewModel.Refresh();
    }

    /// <summary>
    /// Assumes _hotkey is set. A failed registration only shows a message, and the panel can still
    /// be opened from the tray.
    /// </summary>
    private void RegisterHotkey()
    {
        if (!_hotkey!.Register(RuntimeSettings.Hotkey).Success)
            _window.ViewModel.Message = "Горячая клавиша не зарегистрирована. Измените сочетание в настройках; открытие через трей доступно.";
    }

    /// <summary>
    /// A panel shown by any non-hotkey trigger clears the paste target, so a later paste is not
    /// sent to an old window. Each show also starts age-based cleanup, but only when the host is
    /// ready and MaxUnsavedAgeDays is positive.
    /// </summary>
    private void PanelVisibility(bool visible, string trigger)
    {
        if (visible && trigger != "hotkey") _pasteTarget = WindowIdentity.Empty;
        if (visible && _ready && Limits.MaxUnsavedAgeDays > 0) Track(CleanupOnActivityAsync(), _operations);
        Events.Emit("panel.visibility", fields: new Dictionary<string, object>
        {
            ["visible"] = visible,
            ["trigger_kind"] = trigger,
            ["bounds_corrected"] = false,
            ["layout_mode"] = _window.ViewModel.LayoutMode,
        });
    }

    /// <summary>
    /// The version check under the lock drops older snapshots that arrive late. For example, with
    /// version 7 stored, a snapshot of version 6 is ignored while another version 7 is accepted,
    /// because the test is strict less-than. The dispatcher callback checks again, so of several
    /// queued updates only the one matching the newest snapshot is applied.
    /// </summary>
    private void OnSnapshot(HistorySnapshot snapshot)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        lock (_snapshotSync)
        {
            if (snapshot.Version < _snapshot.Version) return;
            _snapshot = snapshot;
        }
        Events.LibraryVersion = snapshot.Version;
        _search.Invalidate();
        _window.Dispatcher.BeginInvoke(() =>
        {
            if (Volatile.Read(ref _disposed) != 0 || snapshot.Version != Snapshot.Version) return;
            _window.ViewModel.ApplySnapshot(snapshot);
            _window.ViewModel.SetUndoAvailable(Store.CanUndo);
        });
    }

    /// <summary>
    /// Payloads raised after the gate closes are dropped. Accepted ones are tracked so QuiesceAsync
    /// waits for them to be stored.
    /// </summary>
    private void OnCaptured(ClipboardPayload payload)
    {
        if (!Volatile.Read(ref _acceptCapture)) return;
        Track(CapturePayloadAsync(payload), _captures);
    }

    private Task LoadPreviewAsync(HistoryCardViewModel card)
    {
        var task = LoadPreviewCoreAsync(card);
        Track(task, _previewWork);
        return task;
    }

    /// <summary>
    /// Loads are deduplicated by (id, content version). A result is applied only if the snapshot
    /// still holds that version and the card is still listed; otherwise the image result is logged
    /// as stale. Cancellation is silent, and other failures are logged as rejected. The finally
    /// block frees the key so a later request can retry.
    /// </summary>
    private async Task LoadPreviewCoreAsync(HistoryCardViewModel card)
    {
        var item = card.CoreItem;
        if (item is null) return;
        var version = item.ContentVersion;
        if (!_previewPending.Add((item.Id, version))) return;
        try
        {
            if (item.Kind == ContentKind.Files)
            {
                var availability = await FileAvailabilityProbe.CheckAsync(item.Content.FilePaths, _previewCancellation.Token);
                var currentFile = Snapshot.Items.FirstOrDefault(x => x.Id == item.Id);
                if (currentFile?.ContentVersion == version && _window.ViewModel.Cards.Contains(card))
                {
                    // One line per file: the probe's label, then the path.
                    card.FileAvailabilityText = string.Join('\n', availability.Select(x => $"{x.Label} · {x.Path}"));
                    card.FileAvailabilityCheckedAt = DateTimeOffset.UtcNow;
                    card.NotifyAll();
                }
                return;
            }
            var image = await _previews.GetAsync(item, _previewCancellation.Token);
            var current = Snapshot.Items.FirstOrDefault(x => x.Id == item.Id);
            if (current?.ContentVersion != version || !_window.ViewModel.Cards.Contains(card))
            {
                Events.Emit("async.discarded", "rejected", "preview.stale", fields: new Dictionary<string, object>
                {
                    ["operation_kind"] = "preview",
                    ["expected_version"] = version,
                    ["actual_version"] = current?.ContentVersion ?? 0,
                });
                return;
            }
            card.ImagePreview = image;
            card.NotifyAll();
            Events.Emit("preview.result", fields: new Dictionary<string, object>
            {
                ["item_id"] = item.Id,
                ["cache_outcome"] = "recreated",
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Events.Emit("preview.result", "rejected", "preview.invalid", fields: new Dictionary<string, object>
            {
                ["item_id"] = item.Id,
                ["cache_outcome"] = "rejected",
            });
        }
        finally
        {
            _previewPending.Remove((item.Id, version));
        }
    }

    /// <summary>
    /// The window's ActionHandler; tracked so QuiesceAsync waits for running actions.
    /// </summary>
    public Task<UiActionResult> HandleAsync(UiActionRequest request)
    {
        var task = HandleCoreAsync(request);
        Track(task, _operations);
        return task;
    }

    private async Task<UiActionResult> HandleCoreAsync(UiActionRequest request)
    {
        // Diagnostics work before the store is ready because they only read the snapshot. The
        // report must go to a file outside the profile's managed files.
        if (request.Action == "diagnostics")
        {
            if (string.IsNullOrWhiteSpace(request.Value)) return new UiActionResult(false, "Файл отчёта не выбран.");
            if (ProfileFiles.IsManagedTarget(_options.ProfileRoot, request.Value))
                return new UiActionResult(false, "Выберите отдельный файл для отчёта.", ReasonCode: "diagnostics.managed_path");
            var diagnosticsSnapshot = Snapshot;
            Events.CreateAnonymousReport(request.Value, diagnosticsSnapshot.Items.Count, diagnosticsSnapshot.Items.Sum(x => x.Content.ByteCount), RuntimeSettings);
            return new UiActionResult(true, "Обезличенный отчёт создан.");
        }
        if (!_ready)
            return new UiActionResult(false, "Библиотека недоступна; исходные файлы не заменены. Код: storage.read_failed");
        try
        {
            // An unparsable CardId becomes Guid.Empty. For save or pin, Single then throws
            // InvalidOperationException, which the general catch turns into code
            // "operation.failed".
            var id = Guid.TryParse(request.CardId, out var parsed) ? parsed : Guid.Empty;
            switch (request.Action)
            {
                case "save":
                    // Save and pin flip the current flag, and the message is chosen from the state
                    // before the flip.
                    var save = Snapshot.Items.Single(x => x.Id == id);
                    await Store.SaveAsync(id, !save.IsSaved, request.Confirmed, _lifetime.Token);
                    return new UiActionResult(true, save.IsSaved ? "Карточка убрана из сохранённых." : "Карточка сохранена.");
                case "pin":
                    var pin = Snapshot.Items.Single(x => x.Id == id);
                    await Store.PinAsync(id, !pin.IsPinned, _lifetime.Token);
                    return new UiActionResult(true, pin.IsPinned ? "Карточка откреплена и остаётся сохранённой." : "Карточка закреплена и сохранена.");
                case "rename":
                    await Store.RenameAsync(id, request.Value ?? "", _lifetime.Token);
                    return new UiActionResult(true, "Подпись сохранена.");
                case "delete":
                    await Store.DeleteAsync(id, _lifetime.Token);
                    return new UiActionResult(true, "Карточка удалена.");
                case "undo":
                    await Store.UndoDeleteAsync(_lifetime.Token);
                    return new UiActionResult(true, "Удаление отменено.");
                case "reorder":
                    await Store.ReorderPinnedAsync(id, _lifetime.Token);
                    return new UiActionResult(true, "Порядок закреплённых изменён.");
                case "clear":
                case "clear_unsaved":
                    await Store.ClearUnsavedAsync(_lifetime.Token);
                    return new UiActionResult(true, "Обычная история очищена. Сохранённые и закреплённые остались.");
                case "clear-all":
                case "clear_all":
                    if (!request.Confirmed) return new UiActionResult(false, "Удаление всех карточек требует подтверждения.");
                    await Store.DeleteAllAsync(_lifetime.Token);
                    return new UiActionResult(true, "Все карточки удалены.");
                case "save-current":
                    // The whole current snapshot is passed back to the store together with its
                    // version.
                    var current = Snapshot;
                    await Store.ImportAsync(current.Items, false, current.Version, true, _lifetime.Token);
                    return new UiActionResult(true, "Текущие карточки сохранены.");
                case "copy":
                case "paste":
                    return await CopyAsync(request, id);
                case "export":
                case "import":
                case "recover":
                case "purge":
                case "purge_local":
                {
                    // Read once into a local because the property is publicly settable; by default
                    // it points at the transfer controller.
                    var handler = TransferHandler;
                    if (handler is null) return new UiActionResult(false, "Операция ещё не подключена. Файлы и библиотека не изменены.");
                    return await handler(request);
                }
                default:
                    return new UiActionResult(false, "Неизвестная команда.");
            }
        }
        catch (OperationCanceledException)
        {
            return new UiActionResult(false, "Операция отменена; неподтверждённые изменения не применены.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new UiActionResult(false, $"Операция не выполнена. Прежние данные сохранены. Код: {SafeCode(exception)}");
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the undo button always matches
            // the store. A recorded maintenance failure is reported even when the action itself
            // succeeded.
            _window.ViewModel.SetUndoAvailable(Store.CanUndo);
            if (_repository.LastMaintenanceFailure is not null)
                _window.Dispatcher.BeginInvoke(() => _window.ViewModel.Message = $"Данные сохранены. Есть диагностическое предупреждение: {_repository.LastMaintenanceFailure}");
        }
    }

    /// <summary>
    /// Writes the clipboard first, then records use. A failure to record use does not fail the
    /// copy; it only adds a note to the message. For paste, the third result argument is true only
    /// when a paste command was actually sent rather than falling back to manual Ctrl+V.
    /// </summary>
    private async Task<UiActionResult> CopyAsync(UiActionRequest request, Guid id)
    {
        if (_clipboard is null) return new UiActionResult(false, "Буфер обмена недоступен.");
        var item = Snapshot.Items.SingleOrDefault(x => x.Id == id);
        if (item is null) return new UiActionResult(false, "Карточка уже удалена.");
        var written = await _clipboard.CopyAsync(item.Content, request.PlainText, _lifetime.Token);
        if (!written.Success) return new UiActionResult(false, $"Не удалось записать системный буфер. Код: {written.ReasonCode ?? "clipboard.write_failed"}");
        var countFailed = false;
        try { await Store.RecordUseAsync(item.Id, _lifetime.Token); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { countFailed = true; }
        if (request.Action == "paste" && _paste is not null)
        {
            var target = _pasteTarget;
            if (target is null) return new UiActionResult(true, "Скопировано. Вставьте вручную: Ctrl+V" + (countFailed ? " Счётчик использования не сохранён." : ""));
            var pasted = await _paste.TryPasteAsync(target, written, _lifetime.Token);
            return new UiActionResult(true, (pasted.ManualFallback ? "Скопировано. Вставьте вручную: Ctrl+V" : "Скопировано. Отправлена команда вставки.") + (countFailed ? " Счётчик использования не сохранён." : ""), !pasted.ManualFallback);
        }
        return new UiActionResult(true, countFailed ? "Скопировано. Не удалось сохранить счётчик использования; повторная выдача не выполнялась." : "Скопировано.");
    }

    /// <summary>
    /// Maps an exception to a short code for messages, so no exception text reaches the user.
    /// Anything not listed, for example InvalidOperationException from Single, becomes
    /// "operation.failed".
    /// </summary>
    private static string SafeCode(Exception exception) => exception is HistoryOperationException typed ? typed.Code :
        exception is InvalidDataException ? "storage.invalid_data" :
        exception is UnauthorizedAccessException ? "storage.permission_denied" :
        exception is IOException ? "storage.write_failed" : "operation.failed";

    /// <summary>
    /// The task is added before the continuation is attached, so removal can never come before the
    /// add, even for a task that is already complete. The continuation runs synchronously on the
    /// default scheduler, so removal never waits for the UI thread.
    /// </summary>
    private void Track(Task task, HashSet<Task> collection)
    {
        lock (_pendingSync) collection.Add(task);
        _ = task.ContinueWith(completed =>
        {
            lock (_pendingSync) collection.Remove(completed);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Cancellation is ignored, and a store HistoryOperationException becomes a user message.
    /// </summary>
    private async Task CleanupOnActivityAsync()
    {
        try { await Store.CleanupAsync(_lifetime.Token); }
        catch (OperationCanceledException) { }
        catch (HistoryOperationException) { _window.ViewModel.Message = "Не удалось выполнить очистку. Защищённые карточки сохранены; проверьте лимиты."; }
    }

    /// <summary>
    /// The gate is closed first so that late clipboard and hotkey callbacks do nothing. Transfers
    /// and previews are cancelled, the services are detached and disposed, and then every tracked
    /// task is awaited. StartPlatform can be called afterwards.
    /// </summary>
    public async Task QuiesceAsync()
    {
        Volatile.Write(ref _acceptCapture, false);
        _transfers.Cancel();
        _previewCancellation.Cancel();
        _window.ViewModel.Shutdown();
        if (_clipboard is { } clipboard)
        {
            _clipboard = null;
            clipboard.PayloadCaptured -= OnCaptured;
            await clipboard.DisposeAsync();
        }
        if (_hotkey is { } hotkey)
        {
            _hotkey = null;
            await hotkey.DisposeAsync();
        }
        Task[] pending;
        // Copied under the lock because completing tasks remove themselves from these sets
        // concurrently.
        lock (_pendingSync) pending = _operations.Concat(_captures).Concat(_previewWork).ToArray();
        await Task.WhenAll(pending);
        _window.ViewModel.CaptureAvailable = false;
    }

    /// <summary>
    /// A profile file takes precedence. Otherwise defaults come from the "limits" property of
    /// budgets.json beside the executable; they are validated and written into the profile, so
    /// later starts load that copy. A null deserialization result throws InvalidDataException
    /// "limits.missing".
    /// </summary>
    public static ResourceLimits ReadLimits(string profileRoot)
    {
        var path = Path.Combine(profileRoot, "resource-limits.json");
        if (File.Exists(path)) return ResourceLimits.Load(path);
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Configuration", "budgets.json")));
        var limits = document.RootElement.GetProperty("limits").Deserialize<ResourceLimits>()
            ?? throw new InvalidDataException("limits.missing");
        limits.Validate();
        Directory.CreateDirectory(profileRoot);
        File.WriteAllText(path, JsonSerializer.Serialize(limits, new JsonSerializerOptions { WriteIndented = true }));
        return limits;
    }

    /// <summary>
    /// Forwards every event unchanged, then calls the cleanup callback only for "limit.applied"
    /// events whose action_kind is the string "remove_unsaved".
    /// </summary>
    private sealed class PolicyEvents(IEventSink inner, Action cleanup) : IEventSink
    {
        public void Emit(string eventName, string outcome = "success", string? reasonCode = null, IReadOnlyDictionary<string, object?>? fields = null)
        {
            inner.Emit(eventName, outcome, reasonCode, fields);
            if (eventName == "limit.applied" && fields?.TryGetValue("action_kind", out var value) == true && value as string == "remove_unsaved")
                cleanup();
        }
    }

    /// <summary>
    /// Interlocked.Exchange makes only the first call do the work. Capture is gated and the
    /// lifetime token cancelled before the services are released, so in-flight store and clipboard
    /// work sees cancellation. Unsubscribing from store and window events stops new callbacks.
    /// Dispose does not wait for tracked tasks; QuiesceAsync is the method that does.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Volatile.Write(ref _acceptCapture, false);
        if (_clipboard is not null) _clipboard.PayloadCaptured -= OnCaptured;
        _lifetime.Cancel();
        _window.RuntimeSettingsChanged -= UpdateSettings;
        _window.PanelVisibilityChanged -= PanelVisibility;
        Store.Changed -= OnSnapshot;
        _clipboard?.Dispose();
        _hotkey?.Dispose();
        _window.ViewModel.Shutdown();
        Hooks?.Dispose();
        _repository.Dispose();
        _cryptography.Dispose();
        _lifetime.Dispose();
        _transfers.Dispose();
        _previewCancellation.Cancel();
        _previewCancellation.Dispose();
    }
}
