/*
 * Coordinates the main window's file operations: it exports history cards to an xlsx workbook or a
 * cliphist archive, and it imports a cliphist archive. An import runs in four steps: analysis, a
 * plan, confirmation and commit. The constructor builds the archive, spreadsheet, backup,
 * recovery, maintenance and import services from the host's limits, events and hooks, and gives
 * them a shared PNG validation delegate and the protected export journal. HandleAsync runs one
 * operation at a time. Its CancellationTokenSource is linked to the host shutdown token, marks the
 * controller busy, and is what Cancel and Dispose trigger. Safety backups requested by the import
 * service go through CreateSafetyBackupAsync, which trims backups after writing each one.
 */
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using Buffer.App.Services;
using Buffer.Core;
using Buffer.Search;
using Buffer.Storage;
using Buffer.Transfer;
using Buffer.Windows;

namespace Buffer.App.Services;

/// <summary>
/// Представляет сервис TransferController приложения Buffer.
/// </summary>
internal sealed class TransferController : IDisposable
{
    private readonly AppHost _host;
    private readonly MainWindow _window;
    private readonly AppOptions _options;
    private readonly ArchiveService _archives;
    private readonly XlsxExporter _xlsx;
    private readonly ProtectedRecoveryBackup _backups;
    private readonly ImportService _import;
    private readonly RecoveryService _recovery;
    private readonly LibraryMaintenance _maintenance;
    /// <summary>
    /// Non-null only while HandleAsync is running. IsBusy and Cancel read it, and HandleAsync
    /// clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _active;

    /// <summary>
    /// Получает значение свойства IsBusy.
    /// </summary>
    public bool IsBusy => _active is not null;
    /// <summary>
    /// Получает значение свойства Journal.
    /// </summary>
    public ProtectedExportJournal Journal { get; }
    /// <summary>
    /// Выполняет инициализацию экземпляра TransferController.
    /// </summary>
    /// <param name="host">Значение параметра host.</param>
    /// <param name="window">Значение параметра window.</param>
    /// <param name="options">Значение параметра options.</param>
    /// <param name="protector">Значение параметра protector.</param>
    public TransferController(AppHost host, MainWindow window, AppOptions options, IDataProtector protector)
    {
        _host = host;
        _window = window;
        _options = options;
        // The journal is created before the exporters because both the archive service and the
        // xlsx exporter receive it.
        Journal = new ProtectedExportJournal(options.ProfileRoot, protector, host.Limits);
        _archives = new ArchiveService(
            host.Limits,
            host.Events,
            host.Hooks,
            data => NativeImageValidator.ValidatePng(data, host.Limits),
            Journal);
        _xlsx = new XlsxExporter(
            host.Limits,
            host.Events,
            host.Hooks,
            data => NativeImageValidator.ValidatePng(data, host.Limits),
            Journal);
        _backups = new ProtectedRecoveryBackup(
            protector,
            host.Limits,
            options.ProfileRoot,
            data => NativeImageValidator.ValidatePng(data, host.Limits));
        // Recovery gets its own DpapiDataProtector instance, while backups are written with the
        // protector passed to the constructor.
        _recovery = new RecoveryService(
            options.ProfileRoot,
            new DpapiDataProtector(),
            host.Limits,
            host.Events,
            data => NativeImageValidator.ValidatePng(data, host.Limits));
        _maintenance = new LibraryMaintenance(options.ProfileRoot, host.Limits, host.Events);
        // Passing CreateSafetyBackupAsync as the backup callback means that every backup the
        // import service requests is followed by trimming.
        _import = new ImportService(host.Store, CreateSafetyBackupAsync, host.Events, host.Hooks);
    }
    /// <summary>
    /// Выполняет внутреннюю операцию CleanupAsync.
    /// </summary>
    public async Task CleanupAsync()
    {
        // Cleanup runs under the host shutdown token. A non-null ErrorCode only sets a window
        // message; nothing is thrown from here.
        var cleanup = await Journal.CleanupAsync(_host.ShutdownToken);
        if (cleanup.ErrorCode is not null)
            _window.ViewModel.Message =
                $"Не все временные файлы экспорта очищены. Код: {cleanup.ErrorCode}";
    }

    /// <summary>
    /// Создаёт безопасную резервную копию истории и привязывает его к операции CreateSafetyBackupAsync.
    /// </summary>
    /// <param name="snapshot">Значение параметра snapshot.</param>
    /// <param name="token">Значение параметра token.</param>
    public async Task<RecoveryBackupInfo> CreateSafetyBackupAsync(
        HistorySnapshot snapshot,
        CancellationToken token = default)
    {
        var backup = await _backups.CreateAsync(snapshot, token);
        // Trimming runs only after the new backup exists and receives its path. If trimming
        // throws, the exception propagates even though the backup has already been written.
        await _maintenance.TrimBackupsAsync(_recovery, backup.Path, token);
        return backup;
    }

    /// <summary>
    /// Создаёт новый объект UntrimmedSafetyBackup.
    /// </summary>
    /// <param name="snapshot">Значение параметра snapshot.</param>
    /// <param name="token">Значение параметра token.</param>
    public Task<RecoveryBackupInfo> CreateUntrimmedSafetyBackupAsync(
        HistorySnapshot snapshot,
        CancellationToken token = default) =>
        _backups.CreateAsync(snapshot, token);

    /// <summary>
    /// Отменяет операцию с учётом связанных состояний.
    /// </summary>
    public void Cancel() => _active?.Cancel();

    /// <summary>
    /// Выполняет внутреннюю операцию HandleAsync.
    /// </summary>
    /// <param name="request">Значение параметра request.</param>
    public async Task<UiActionResult> HandleAsync(UiActionRequest request)
    {
        // A second request while one is active is refused with operation.busy rather than queued.
        if (IsBusy)
            return new(false, "Дождитесь окончания текущей файловой операции или отмените её.", false, "operation.busy");

        // The link to the shutdown token means application shutdown cancels the operation as well
        // as Cancel. The source is disposed after the finally block has cleared _active.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_host.ShutdownToken);
        try
        {
            _active = operation;
            // Any action other than export or import returns a failure with a null code.
            return request.Action switch
            {
                "export" => await ExportAsync(request, operation.Token),
                "import" => await ImportAsync(request, operation.Token),
                _ => new(false, "Неизвестная файловая операция.", false, null)
            };
        }
        catch (OperationCanceledException)
        {
            // This catch handles cancellation from either the Cancel button or shutdown, including
            // the ThrowIfCancellationRequested check in ImportAsync.
            return new(false, "Операция отменена. Неподтверждённые изменения не применены.", false, "operation.cancelled");
        }
        catch (HistoryOperationException ex) when (ex.Code == "import.version_changed")
        {
            // Only the import.version_changed code is handled here. The user is told to load the
            // file again so that a fresh plan is built.
            return new(false,
                "История изменилась после анализа файла. Повторите загрузку, чтобы пересчитать план; старый план не применён.",
                false, ex.Code);
        }
        catch (TransferException ex)
        {
            return new(false, $"Файл не обработан; неподтверждённые изменения не применены. Код: {ex.Code}", false, ex.Code);
        }
        finally
        {
            // Clearing the field in finally makes the controller accept requests again after
            // success, failure or cancellation.
            _active = null;
        }
    }

    private async Task<UiActionResult> ExportAsync(
        UiActionRequest request,
        CancellationToken token)
    {
        // The scope is resolved first, so an empty selection is reported before any dialog or
        // progress window opens.
        var selected = await SelectScopeAsync(request, token);
        if (selected.Items.Count == 0)
            return new(false, "В выбранной области нет карточек для экспорта.", false, null);
        // Any format other than cliphist, including null, is treated as xlsx.
        var format = request.Format == "cliphist" ? "cliphist" : "xlsx";
        var target = request.Value;
        // Value can carry a preset target path. When it is blank, the save dialog supplies one,
        // and closing the dialog ends the export with a null code.
        if (string.IsNullOrWhiteSpace(target))
        {
            var dialog = new SaveFileDialog
            {
                Title = $"Экспорт: {selected.Items.Count} карточек",
                Filter = format == "xlsx"
                    ? "Excel (*.xlsx)|*.xlsx"
                    : "Файл истории (*.cliphist)|*.cliphist",
                DefaultExt = "." + format,
                FileName = "История." + format,
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(_window) != true)
                return new(false, "Экспорт отменён.", false, null);
            target = dialog.FileName;
        }

        // Вторично проверяется точка назначения, выбранная без диалога
        // совершенно так же, как ответ файлового диалога, до записи или очистки
        // последнего подтверждённого экспорта.
        if (ProfileFiles.IsManagedTarget(_options.ProfileRoot, target))
            return new(false,
                "Выберите отдельный файл для экспорта. Рабочие файлы профиля не перезаписываются.",
                false, "export.managed_path");
        // In TestControls mode no progress window is created, so the exporters receive a null
        // progress reporter. The window's cancel action is wired to Cancel.
        using var progress = _options.TestControls
            ? null
            : _window.ShowTransferProgress(
                format == "xlsx" ? "Экспорт в Excel" : "Сохранение истории",
                Cancel);
        // Only the archive export receives a scope label. Query and visible both map to "visible",
        // and any unknown scope maps to "all"; for example, Scope "query" gives "visible".
        var data = format == "xlsx"
            ? await _xlsx.ExportAsync(
                selected,
                target,
                token,
                progress?.Progress)
            : await _archives.ExportAsync(
                selected,
                target,
                token,
                progress?.Progress,
                request.Scope switch
                {
                    "query" or "visible" => "visible",
                    "selected" => "selected",
                    "saved" => "saved",
                    _ => "all"
                });
        // The warning code is appended to the message only when the exporter returned one.
        return new(
            true,
            $"Экспортировано карточек: {data.ItemCount}; " +
            $"изображений/вложений: {data.AssetCount}; " +
            $"частей текста: {data.TextPartCount}. " +
            $"Файл: {data.Path}" +
            (data.WarningCode is null ? "" : " Код ограничения: " + data.WarningCode),
            false,
            null);
    }

    /// <summary>
    /// The host snapshot is read once, so the chosen items and the returned version both come from
    /// that single snapshot.
    /// </summary>
    private async Task<HistorySnapshot> SelectScopeAsync(
        UiActionRequest request,
        CancellationToken token)
    {
        var snapshot = _host.Snapshot;
        // "selected" keeps the items whose Id, formatted with "D", equals CardId exactly, which
        // can be none. An unrecognized scope exports every item.
        IReadOnlyList<HistoryItem> items = request.Scope switch
        {
            "selected" => snapshot.Items
                .Where(x => x.Id.ToString("D") == request.CardId)
                .ToArray(),
            "saved" => snapshot.Items.Where(x => x.IsSaved).ToArray(),
            "query" or "visible" => await currentVisibleItemsAsync(),
            _ => snapshot.Items
        };
        return new(snapshot.Version, items);

        // Rebuilds the window's current filter and runs a new search over the same snapshot
        // instead of reading the list shown on screen.
        async Task<IReadOnlyList<HistoryItem>> currentVisibleItemsAsync()
        {
            var viewModel = _window.ViewModel;
            // An unrecognized filter value leaves the content kind unrestricted.
            ContentKind? kind = viewModel.Filter switch
            {
                "image" => ContentKind.Image,
                "files" => ContentKind.Files,
                "text" => ContentKind.Text,
                _ => null
            };
            // A source of "all" becomes null. A PeriodDays value of zero or less means no date
            // bound; for example, PeriodDays 7 sets the lower bound to seven days before the
            // current UTC time.
            var filter = new SearchFilter(
                kind,
                viewModel.SavedOnly,
                viewModel.PinnedOnly,
                viewModel.SourceFilter == "all" ? null : viewModel.SourceFilter,
                viewModel.PeriodDays <= 0 ? null : DateTimeOffset.UtcNow.AddDays(-viewModel.PeriodDays));
            var search = new SearchService();
            var result = await search.QueryAsync(
                snapshot,
                viewModel.SearchQuery,
                filter,
                0,
                viewModel.SearchOptions,
                token);
            // Hit ids are turned into a set and the snapshot is filtered by it, so exported items
            // keep snapshot order, not hit order.
            var ids = result.Hits.Select(x => x.Id).ToHashSet();
            return snapshot.Items.Where(x => ids.Contains(x.Id)).ToArray();
        }
    }

    private async Task<UiActionResult> ImportAsync(
        UiActionRequest request,
        CancellationToken token)
    {
        // Import needs a path in Value, because no file dialog is opened on this path.
        if (string.IsNullOrWhiteSpace(request.Value))
            return new(false, "Файл истории не выбран.", false, null);
        using var progress = _options.TestControls
            ? null
            : _window.ShowTransferProgress("Проверка файла истории", Cancel);
        // The file is analyzed and a plan is built before any decision is made. History is not
        // changed until CommitAsync.
        ArchiveAnalysis analysis = await _archives.AnalyzeAsync(request.Value, token);
        var plan = _import.BuildPlan(analysis);
        ImportDecision? decision;
        if (_options.TestControls)
        {
            // Test mode needs Confirmed and a Scope of replace or merge. "replace" sets Replace to
            // true, "merge" sets it to false, and SaveAll comes from the request.
            if (!request.Confirmed || request.Scope is not ("replace" or "merge"))
                return new(false, "Тестовый импорт требует явных режима и подтверждения.", false, null);
            decision = new ImportDecision(request.Scope == "replace", request.SaveAll);
        }
        else
            decision = _window.ConfirmImport(plan.Summary);
        // A null decision means the confirmation dialog was declined.
        if (decision is null)
            return new(false, "Загрузка отменена, история не изменена.", false, null);
        // Cancellation is checked again after confirmation, so a cancel made while the dialog was
        // open stops the import before commit.
        token.ThrowIfCancellationRequested();
        // If this throws a HistoryOperationException with import.version_changed, HandleAsync
        // reports that the plan was not applied.
        var result = await _import.CommitAsync(plan, decision.Replace, decision.SaveAll, token);
        // The backup sentence is added only when the commit result carries a backup.
        return new(true, $"В истории теперь {result.ItemCount} карточек. " +
            $"Совпадений: {result.DuplicateCount}; конфликтов: {result.ConflictCount}." +
            (result.Backup is null ? "" : " Резервная копия прежней истории создана."), false, null);
    }

    /// <summary>
    /// Отменяет текущую файловую операцию.
    /// </summary>
    public void Dispose() => Cancel();
}
