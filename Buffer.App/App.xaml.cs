/*
 * Starts the WPF application by parsing the command-line options, claiming ownership of the
 * profile root, loading the UI settings and showing the main window. After that it either runs a
 * startup probe that writes a JSON report and exits, or opens notes and the library host. The
 * window sends its actions to HandleApplicationActionAsync. That method handles recover and purge
 * itself under the window's busy flag and passes every other action to the current AppHost.
 * Recovery and purge dispose _host, and recovery creates a new one, so _host can be null or
 * replaced between awaits and each use checks it first. AppOptions turns the arguments into
 * validated settings and derives the profile and report paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using System.Diagnostics;
using Buffer.Core;
using Buffer.Core.Diagnostics;
using Buffer.App.Services;
using Buffer.Storage;
using Buffer.Transfer;
using Buffer.Windows;

namespace Buffer.App;

public partial class App : Application
{
    /// <summary>
    /// Holds defaults until OnStartup replaces it with the parsed arguments, so the catch block
    /// there can read ProbeStartup even when parsing throws.
    /// </summary>
    public AppOptions Options { get; private set; } = new();
    /// <summary>
    /// Holds ownership of the profile root; it is disposed on exit, or at once when another process
    /// already owns the root.
    /// </summary>
    private ProfileInstance? _instance;
    /// <summary>
    /// Null when the library failed to open, while recovery or purge runs, and after a purge;
    /// CreateHostAsync replaces it.
    /// </summary>
    private AppHost? _host;
    private TestController? _testController;
    private MainWindow? _window;
    private UiSettings? _settings;
    private ResourceLimits? _limits;
    private RecoveryService? _recovery;
    private NotesController? _notes;
    /// <summary>
    /// Created before the host so that recovery and anonymous diagnostics reports still have a log
    /// when the library cannot be opened.
    /// </summary>
    private Buffer.Core.Diagnostics.EventLog? _bootstrapEvents;

    /// <summary>
    /// The static constructor runs before any App instance exists, so the WinForms DPI mode is set
    /// before any WinForms window is created.
    /// </summary>
    static App()
    {
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }

    /// <summary>
    /// Because this is async void, exceptions after the first await never reach the caller; the
    /// outer catch turns any failure into exit code 2.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            Options = AppOptions.Parse(e.Args);
            _instance = new ProfileInstance(Options.ProfileRoot);
            // Another process owns this profile root, so this one exits with code 0 without
            // showing a window.
            if (!_instance.IsOwner)
            {
                _instance.Dispose(); _instance = null; Shutdown(0); return;
            }
            var settings = UiSettings.Load(Options.ProfileRoot);
            _settings = settings;
            // The theme is applied before MainWindow is constructed, so the window is built with
            // its resources in place.
            ThemeManager.Apply(settings.Theme);
            var window = new MainWindow(Options, settings); MainWindow = window; _window = window;
            // BeginInvoke posts both callbacks to the UI thread, so the window is never touched
            // from the thread ProfileInstance calls them on.
            _instance.Listen(() => Dispatcher.BeginInvoke(() => window.ShowPanel()));
            _instance.ListenForExit(() => Dispatcher.BeginInvoke(() => window.ExitApplication(0, true)));
            // Probe mode always implies Demo, see Parse; the probe waits for the first render
            // before measuring.
            if (Options.ProbeStartup)
                window.ContentRendered += async (_, _) =>
                {
                    try
                    {
                        // Awaiting an empty operation at ContextIdle lets pending layout and
                        // render work finish before the timing and UI checks.
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                        // Measured from the process start time, so the figure covers runtime
                        // startup as well as window construction and first render.
                        var elapsed = (DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime()).TotalMilliseconds;
                        var tests = window.RunUiProbe();
                        // Status is success only when every probe test passed; an empty test
                        // dictionary also counts as success, because All is true on an empty set.
                        var report = new
                        {
                            schema = 1, scenario = "wpf_startup",
                            status = tests.Values.All(x => x) ? "success" : "failed",
                            firstRenderMs = Math.Round(elapsed, 2),
                            privateBytes = Process.GetCurrentProcess().PrivateMemorySize64,
                            workingSetBytes = Process.GetCurrentProcess().WorkingSet64,
                            visibleItems = window.ViewModel.Cards.Count,
                            tests, os = Environment.OSVersion.VersionString,
                            runtime = Environment.Version.ToString(), displayBackend = "WPF",
                            isolatedProfile = true
                        };
                        Directory.CreateDirectory(Path.GetDirectoryName(Options.ProbeReport)!);
                        File.WriteAllText(Options.ProbeReport, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
                        // ProbeExitMs is clamped to 0..10000 in Parse, so the delay before exit is
                        // at most ten seconds.
                        await Task.Delay(Options.ProbeExitMs);
                        // Exit codes: 0 when all tests pass, 3 when any fails, 4 when the probe
                        // throws, 2 when startup throws.
                        window.ExitApplication(tests.Values.All(x => x) ? 0 : 3, true);
                    }
                    catch (Exception ex)
                    {
                        // Writing the failure report is best effort: only IO and access errors are
                        // swallowed, so the exit with code 4 still happens.
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(Options.ProbeReport)!);
                            File.WriteAllText(Options.ProbeReport, JsonSerializer.Serialize(new { scenario = "wpf_startup", status = "failed", failure = ex.GetType().Name }));
                        }
                        catch (Exception reportException) when (reportException is IOException or UnauthorizedAccessException)
                        {
                        }
                        window.ExitApplication(4, true);
                    }
                };
            window.Show();
            // Notes are skipped in probe mode. If they fail to open, the window shows a message
            // and clipboard history keeps working.
            if (!Options.ProbeStartup)
                try
                {
                    _notes = new NotesController(Options, settings, window);
                    window.Notes = _notes;
                    await _notes.InitializeAsync();
                }
                catch (Exception notesException) when (notesException is not OutOfMemoryException)
                {
                    window.ViewModel.Message = "Заметки недоступны. История буфера работает. Код: " + notesException.GetType().Name;
                }
            // Demo and probe runs never open the library or set an action handler here.
            if (!Options.Demo && !Options.ProbeStartup)
            {
                // Assigned before the host exists so that recover and diagnostics requests work
                // while _host is null; CreateHostAsync and a later line assign it again.
                window.ActionHandler = HandleApplicationActionAsync;
                // Reads the field at exit time, so whichever host exists then is disposed, or none
                // if it is null.
                window.ApplicationExiting += () => _host?.Dispose();
                try
                {
                    // Limits are read first because the event log, the recovery service and the
                    // PNG validator all depend on them.
                    _limits = AppHost.ReadLimits(Options.ProfileRoot);
                    _bootstrapEvents = new Buffer.Core.Diagnostics.EventLog(Options.ProfileRoot, _limits.MaxLogBytes, settings.DiagnosticMode || Options.TestControls);
                    _recovery = new RecoveryService(Options.ProfileRoot, new DpapiDataProtector(), _limits, _bootstrapEvents,
                        data => NativeImageValidator.ValidatePng(data, _limits));
                    // An interrupted recovery is finished before the host opens, so the host sees
                    // the library in its completed state.
                    await _recovery.CompletePendingRecoveryAsync();
                    await CreateHostAsync(true);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // On failure the window stays open and _host stays null, so later actions
                    // return storage.startup_failed until a recovery succeeds.
                    window.ViewModel.StatusOverride = "● Библиотека недоступна";
                    window.ViewModel.Message = "Не удалось открыть защищённую библиотеку. Исходные файлы не изменены. Код: " + ex.GetType().Name;
                }
                window.ActionHandler = HandleApplicationActionAsync;
                // With test controls, recovery waits for an explicit request from TestController.
                // Otherwise, a library that did not open triggers the recover action at once,
                // which shows the choice dialog.
                if (Options.TestControls)
                {
                    _testController = new TestController(Options, window, () => _host,
                        HandleApplicationActionAsync);
                    _testController.Start();
                }
                else if (_host?.IsReady != true && _recovery is not null)
                    await HandleApplicationActionAsync(new UiActionRequest("recover", ""));
            }
        }
        catch (Exception ex)
        {
            // A probe run writes a minimal failure report, and a normal run shows a message box;
            // both then exit with code 2.
            if (Options.ProbeStartup)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Options.ProbeReport)!);
                    File.WriteAllText(Options.ProbeReport, JsonSerializer.Serialize(new { scenario = "wpf_startup", status = "failed", failure = ex.GetType().Name }));
                }
                catch (Exception reportException) when (reportException is IOException or UnauthorizedAccessException)
                {
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Не удалось запустить приложение. Код: " + ex.GetType().Name, "Bufix.Pro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown(2);
        }
    }

    /// <summary>
    /// Recovery passes false, so the platform starts only after the restored items have been
    /// imported.
    /// </summary>
    private async Task CreateHostAsync(bool startPlatform = true)
    {
        _host = new AppHost(Options, _settings!, _window!);
        _window!.ActionHandler = HandleApplicationActionAsync;
        await _host.InitializeAsync(startPlatform);
        _testController?.UpdateReady();
    }

    /// <summary>
    /// Routes window actions. Recover and purge run here because they replace or remove the host,
    /// and everything else goes to the host.
    /// </summary>
    private async Task<UiActionResult> HandleApplicationActionAsync(UiActionRequest request)
    {
        if (_window is null) return new UiActionResult(false, "Окно ещё не готово.", false, "operation.not_ready");
        // The busy flag set by recover and purge rejects every action, including another recover
        // or purge, until that one finishes. It is set here, before either awaits its candidate
        // list or dialog.
        if (_window.IsProfileBusy) return new UiActionResult(false, "Подождите завершения обслуживания профиля.", false, "operation.busy");
        if (request.Action is "recover" or "recoveryRestore")
            try { _window.IsProfileBusy = true; return await RecoverAsync(request); } finally { _window.IsProfileBusy = false; }
        if (request.Action is "purge" or "purge_local")
            try { _window.IsProfileBusy = true; return await PurgeAsync(request); } finally { _window.IsProfileBusy = false; }
        // Without a host, a diagnostics report is built from the bootstrap log alone. Targets
        // inside the managed profile files are refused so the report cannot overwrite library
        // data.
        if (request.Action == "diagnostics" && _host is null && _bootstrapEvents is not null && !string.IsNullOrWhiteSpace(request.Value))
        {
            if (ProfileFiles.IsManagedTarget(Options.ProfileRoot, request.Value!))
                return new UiActionResult(false, "Выберите отдельный файл для отчёта.", false, "diagnostics.managed_path");
            _bootstrapEvents.CreateAnonymousReport(request.Value!, -1, -1, _window.RuntimeSettings);
            return new UiActionResult(true, "Обезличенный отчёт создан; содержимое недоступной библиотеки не считывалось.", false, null);
        }
        return _host is null ? new UiActionResult(false, "Библиотека недоступна; исходные файлы сохранены.", false, "storage.startup_failed") : await _host.HandleAsync(request);
    }
    /// <summary>
    /// Restores a chosen backup. The current library is backed up first, the host is closed, the
    /// candidate is restored, the host is reopened, and the pre-restore items are merged back.
    /// </summary>
    private async Task<UiActionResult> RecoverAsync(UiActionRequest request)
    {
        if (_recovery is null || _limits is null || _window is null)
            return new UiActionResult(false, "Восстановление недоступно. Проверьте настройки лимитов.", false, "recovery.not_ready");
        var candidates = await _recovery.ListCandidatesAsync();
        RecoveryCandidate? candidate;
        if (Options.TestControls)
        {
            // Test mode needs both confirmation and a path. The path is matched after GetFullPath,
            // ignoring case, and only against valid candidates.
            if (!request.Confirmed || string.IsNullOrWhiteSpace(request.Value))
                return new UiActionResult(false, "Требуется явное подтверждение восстановления.", false, "recovery.confirmation_required");
            candidate = candidates.FirstOrDefault(x => x.IsValid && string.Equals(x.Path, Path.GetFullPath(request.Value!), StringComparison.OrdinalIgnoreCase));
        }
        else candidate = _window.ChooseRecovery(candidates);
        if (candidate is null) return new UiActionResult(false, "Восстановление отменено или пригодная копия не найдена.", false, "recovery.not_selected");
        HistorySnapshot? pre = _host?.IsReady == true ? _host.Snapshot : null; HistorySnapshot? restored = null; RecoveryBackupInfo? safetyBackup = null;
        // The window is disabled for the whole restore and re-enabled in the finally block, even
        // on failure.
        _window.IsEnabled = false;
        try
        {
            if (_host is not null)
            {
                // Quiescing first makes the snapshot and the safety backup include writes that
                // were still in progress.
                await _host.QuiesceAsync();
                if (_host.IsReady)
                {
                    pre = _host.Snapshot;
                    // The untrimmed safety backup is passed to TrimBackupsAsync later so it is not
                    // removed by that cleanup.
                    safetyBackup = await _host.Transfers.CreateUntrimmedSafetyBackupAsync(pre);
                }
                // The host is disposed before RestoreAsync, so it no longer holds the library
                // files while they are replaced.
                _host.Dispose(); _host = null;
            }
            var snapshot = await _recovery.RestoreAsync(candidate); restored = snapshot; await CreateHostAsync(false);
            if (_host?.IsReady != true) throw new InvalidDataException("recovery.reopen_failed");
            // A merge: items already in the restored library are joined by content, and an id that
            // is taken gets a new one. expectedVersion makes the import fail if the store changed in
            // the meantime.
            await _host.Store.ImportAsync(snapshot.Items, replace: false, expectedVersion: _host.Store.Version);
            _host.StartPlatform();
            try
            {
                // A failure while trimming old backups still reports success, because the library
                // itself is already restored.
                var maintenance = new LibraryMaintenance(Options.ProfileRoot, _limits, _host.Events);
                await maintenance.TrimBackupsAsync(_recovery, safetyBackup?.Path);
            }
            catch (Exception backupCleanupException) when (backupCleanupException is IOException or InvalidOperationException)
            {
                return new UiActionResult(
                    true,
                    "Библиотека восстановлена. Не удалось завершить очистку старых копий; проверьте лимиты резервирования.",
                    false);
            }
            return new UiActionResult(true, "Библиотека восстановлена. Исходные файлы сохранены отдельно для отката.", false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If the failure came before a snapshot was taken, one is taken now from a ready host
            // so its items can be merged back.
            if (_host is not null)
            {
                if (pre is null && _host.IsReady) pre = _host.Snapshot;
                _host.Dispose(); _host = null;
            }
            try
            {
                // Finishes the restore step again, reopens the library, and merges in the restored
                // items, or if there are none the pre-restore items, so the data loaded so far is
                // not lost.
                await _recovery.CompletePendingRecoveryAsync();
                await CreateHostAsync(false);
                if (_host?.IsReady == true)
                {
                    var backup = restored ?? pre;
                    if (backup is not null)
                        await _host.Store.ImportAsync(backup.Items, replace: false, expectedVersion: _host.Store.Version);
                    _host.StartPlatform();
                }
            }
            catch (Exception recoveryEx) when (recoveryEx is not OutOfMemoryException)
            {
                // The result is recovery.failed in every case here; the status line only shows
                // whether the library could be reopened at all.
                _window.ViewModel.StatusOverride = "● Библиотека недоступна";
            }
            return new UiActionResult(false, "Восстановление не завершено. Исходные файлы и пригодные копии сохранены. Код: recovery.failed", false, "recovery.failed");
        }
        finally { _window.IsEnabled = true; _testController?.UpdateReady(); }
    }
    /// <summary>
    /// Deletes local profile data after confirmation. It stops the host, notes and auto-start
    /// first, and closes the application only when every file was removed.
    /// </summary>
    private async Task<UiActionResult> PurgeAsync(UiActionRequest request)
    {
        if (_window is null || _limits is null) return new UiActionResult(false, "Профиль ещё не готов.", false, "purge.not_ready");
        IReadOnlyList<string> transfers = [];
        // Without a host, the export index cannot be read, so the confirmation dialog is told the
        // list of export files is incomplete.
        var transferFilesComplete = _host is not null;
        try
        {
            if (_host is not null)
            {
                transfers = _host.Transfers.Journal.ReadKnownExports();
                transferFilesComplete = _host.Transfers.Journal.IsIndexComplete;
            }
        }
        catch (Exception exportIndexException) when (exportIndexException is not OutOfMemoryException)
        {
            transferFilesComplete = false;
        }
        var maintenance = new LibraryMaintenance(Options.ProfileRoot, _limits, _host?.Events ?? _bootstrapEvents);
        // The plan is built before confirmation so that the dialog can show what will be deleted.
        var plan = maintenance.PlanPurge(transfers);
        if (Options.TestControls)
        {
            if (!request.Confirmed) return new UiActionResult(false, "Требуется подтверждение удаления локальных данных.", false, "purge.confirmation_required");
        }
        else if (!_window.ConfirmPurge(plan, transferFilesComplete))
        {
            return new UiActionResult(false, "Удаление отменено.", false, "operation.cancelled");
        }
        _window.IsEnabled = false;
        try
        {
            // Order matters: quiesce, clean up transfers and dispose the host and notes, so no
            // files are held open when PurgeLocalDataAsync runs.
            if (_host is not null) { await _host.QuiesceAsync(); await _host.Transfers.CleanupAsync(); _host.Dispose(); _host = null; }
            _notes?.Dispose(); _window.Notes = null; _notes = null;
            _window.RemoveOwnAutoStart();
            var report = await maintenance.PurgeLocalDataAsync();
            // After a partial purge the host and notes stay closed, so later actions return
            // storage.startup_failed until the application restarts.
            if (!report.Success)
                return new UiActionResult(false, "Часть файлов удалить не удалось. Приложение остаётся остановленным. Код: purge.partial", false, "purge.partial");
            // Posted at ContextIdle so this result reaches the caller and the window can update
            // before the exit runs.
            Dispatcher.BeginInvoke(() => _window.ExitApplication(0, release: false), System.Windows.Threading.DispatcherPriority.ContextIdle);
            return new UiActionResult(true, "Локальные данные удалены. Пользовательские экспорты остались отдельными копиями.", false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { return new UiActionResult(false, "Удаление не завершено. Код: purge.failed", false, "purge.failed"); }
        finally { _window.IsEnabled = true; }
    }

    /// <summary>
    /// Disposes from the test controller down to the profile instance, so ownership of the profile
    /// root is released last.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { _testController?.Dispose(); _notes?.Dispose(); _host?.Dispose(); _instance?.Dispose(); base.OnExit(e); }
}

public sealed class AppOptions
{
    /// <summary>
    /// Defaults to a Buffer folder under LocalApplicationData; Parse may replace it or append Demo.
    /// </summary>
    public string ProfileRoot { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Buffer");
    public bool Demo { get; private set; }
    public bool ProbeStartup { get; private set; }
    public bool TestControls { get; private set; }
    public string? FixtureSourceExe { get; private set; }
    public string ProbeReport { get; private set; } = "";
    public int ProbeExitMs { get; private set; } = 250;

    /// <summary>Истинно только при явном --profile-root.</summary>
    public bool ExplicitProfileRoot { get; private set; }

    /// <summary>
    /// Reads flags in order. Each value flag consumes the next argument through args[++i], and any
    /// unrecognized argument throws ArgumentException.
    /// </summary>
    public static AppOptions Parse(string[] args)
    {
        var options = new AppOptions();
        var explicitProfile = false;
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--profile-root": options.ProfileRoot = Path.GetFullPath(args[++i]); explicitProfile = true; break;
                case "--demo": options.Demo = true; break;
                // Probe runs always use demo mode, so they never open the library host.
                case "--probe-startup": options.ProbeStartup = true; options.Demo = true; break;
                case "--probe-report": options.ProbeReport = Path.GetFullPath(args[++i]); break;
                // Parsed with the invariant culture and clamped: for example 25000 becomes 10000
                // and -5 becomes 0.
                case "--probe-exit-ms": options.ProbeExitMs = Math.Clamp(int.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture), 0, 10000); break;
                case "--test-controls": options.TestControls = true; break;
                case "--fixture-source-exe": options.FixtureSourceExe = Path.GetFullPath(args[++i]); break;
                default: throw new ArgumentException("Unknown argument");
            }
        // Probe and test runs must name their own profile root, so they cannot use the default
        // profile.
        if (options.ProbeStartup && !explicitProfile) throw new ArgumentException("Probe requires isolated profile root");
        if (options.TestControls && (!explicitProfile || string.IsNullOrWhiteSpace(options.FixtureSourceExe)))
            throw new ArgumentException("Test controls require isolated profile root and fixture source executable");
        if (!options.TestControls && options.FixtureSourceExe is not null)
            throw new ArgumentException("Fixture source requires test controls");
        // Demo without an explicit root moves to a Demo subfolder, for example
        // LocalApplicationData\Buffer\Demo; an explicit root is used as given.
        if (options.Demo && !explicitProfile) options.ProfileRoot = Path.Combine(options.ProfileRoot, "Demo");
        options.ExplicitProfileRoot = explicitProfile;
        // The report path is derived after the root is final; since a probe requires an explicit
        // root, the default is <root>\Probe\startup.json.
        if (string.IsNullOrEmpty(options.ProbeReport)) options.ProbeReport = Path.Combine(options.ProfileRoot, "Probe", "startup.json");
        return options;
    }
}
