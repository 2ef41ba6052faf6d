/*
 * Runs the clipboard history panel as a window that hides instead of closing. It keeps layout,
 * position and options in the shared UiSettings object and writes them to the profile on hide, on
 * exit and whenever settings are applied. Card and library buttons become UiActionRequest values
 * that RunAsync passes to ActionHandler, and the result's message appears in ViewModel.Message.
 * ExitApplication is the only way the window really closes. The class also builds its own modal
 * dialogs in code, owns the tray icon, and offers probe and test hooks that read or drive the live
 * window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Buffer.App.Services;
using Buffer.Core;
using Buffer.Storage;
using Buffer.Transfer;

namespace Buffer.App;

/// <summary>
/// The history panel. Card and library actions go to ActionHandler; without one (the demo) the
/// card actions run on the view model alone. Settings are saved to the profile and announced
/// through RuntimeSettingsChanged.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user Run key, so the entry written here starts the program when this user signs in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly AppOptions _options;
    private readonly UiSettings _settings;
    private readonly System.Windows.Forms.NotifyIcon _tray;
    /// <summary>
    /// The layout whose size is currently applied. ViewModelChanged compares against it so that
    /// only a real switch stores bounds and resizes the window.
    /// </summary>
    private string _appliedLayout;
    /// <summary>
    /// Set once by ExitApplication. After that, ExitApplication returns at once and PanelClosing
    /// lets the close go through instead of hiding.
    /// </summary>
    private bool _exiting;
    /// <summary>False after a purge: the profile's files are not written again.</summary>
    private bool _persist = true;

    public HistoryViewModel ViewModel { get; }
    internal NotesController? Notes { get; set; }
    public Func<UiActionRequest, Task<UiActionResult>>? ActionHandler { get; set; }
    public bool IsProfileBusy { get; set; }
    public double? FirstRenderMilliseconds { get; private set; }
    public event Action? ApplicationExiting;
    public event Action? RuntimeSettingsChanged;
    public event Action<bool, string>? PanelVisibilityChanged;
    public event Action? FirstRenderRecorded;

    /// <summary>
    /// Built fresh on each read. Any layout other than "preview" maps to Compact, any theme other
    /// than "light" or "dark" maps to System, and Paused is read from the view model rather than
    /// from the saved settings.
    /// </summary>
    public AppSettings RuntimeSettings => new()
    {
        Layout = _settings.LayoutMode == "preview" ? LayoutMode.Preview : LayoutMode.Compact,
        Theme = _settings.Theme switch { "light" => Buffer.Core.ThemeMode.Light, "dark" => Buffer.Core.ThemeMode.Dark, _ => Buffer.Core.ThemeMode.System },
        AlwaysOnTop = _settings.Topmost,
        SaveAllHistory = _settings.SaveAll,
        Paused = ViewModel.Paused,
        RejectUnknownSource = _settings.StrictUnknownSource,
        CorrectLayout = _settings.CorrectLayout,
        FuzzySearch = _settings.FuzzySearch,
        Suggestions = _settings.Suggestions,
        ExcludedExecutables = _settings.ExcludedExecutables,
        Hotkey = _settings.Hotkey
    };

    public MainWindow(AppOptions options, UiSettings settings)
    {
        _options = options;
        _settings = settings;
        // _appliedLayout starts equal to the view model's layout, so the handler subscribed below
        // does not treat the initial value as a change.
        ViewModel = new HistoryViewModel(options.Demo) { LayoutMode = settings.LayoutMode, Topmost = settings.Topmost };
        _appliedLayout = ViewModel.LayoutMode;
        InitializeComponent();
        DataContext = ViewModel;
        Title = options.Demo ? Brand.Name + " — демонстрация" : Brand.Name;
        // Sizes the window from the saved bounds of the current layout before it is first shown.
        ApplyLayoutSize();
        PeriodBox.SelectedIndex = 0;
        ViewModel.PropertyChanged += ViewModelChanged;
        // Fills the source filter from whatever cards the view model already holds.
        RefreshSources();
        LoadSettingsControls();
        _tray = CreateTrayIcon();
        // Closing is cancelled unless _exiting is set, so in practice the tray icon is disposed
        // only on exit.
        Closed += (_, _) => _tray.Dispose();
    }

    public void ShowPanel() => ShowPanel("startup");

    /// <summary>
    /// Restores a minimized window and selects the search text, so typing at once replaces the
    /// previous query. The trigger string is passed on to listeners unchanged.
    /// </summary>
    public void ShowPanel(string trigger)
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        SearchBox.Focus();
        SearchBox.SelectAll();
        PanelVisibilityChanged?.Invoke(true, trigger);
    }

    public void HidePanel() => HidePanel("hotkey");

    private void HidePanel(string trigger)
    {
        // Because of this guard, a second hide neither saves nor raises PanelVisibilityChanged
        // again.
        if (!IsVisible) return;
        RememberBounds();
        SaveSettings();
        Hide();
        PanelVisibilityChanged?.Invoke(false, trigger);
    }

    /// <summary>
    /// When release is true, bounds and settings are written before shutdown. When it is false,
    /// _persist is cleared, so any later SaveSettings call (from hiding or applying) writes
    /// nothing. _exiting is set before Shutdown so that PanelClosing stops cancelling the close.
    /// </summary>
    public void ExitApplication(int exitCode, bool release)
    {
        if (_exiting) return;
        _exiting = true;
        if (release)
        {
            RememberBounds();
            SaveSettings();
        }
        else _persist = false;
        ApplicationExiting?.Invoke();
        // Hidden explicitly so the icon does not stay in the notification area after shutdown.
        _tray.Visible = false;
        Application.Current.Shutdown(exitCode);
    }

    public void SaveSettings()
    {
        // Only IO and access failures are caught. The message shows just the exception's type
        // name.
        if (!_persist) return;
        try { _settings.Save(_options.ProfileRoot); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { ViewModel.Message = "Не удалось сохранить настройки. Код: " + exception.GetType().Name; }
    }

    public void UpdateNotesHotkey(string? hotkey) =>
        NotesButton.ToolTip = string.IsNullOrWhiteSpace(hotkey) ? "Заметки: сочетание не назначено" : "Заметки: " + hotkey;

    /// <summary>
    /// Each null argument leaves its setting unchanged. The controls are reloaded so they show the
    /// new values, then the settings are applied, saved and announced as in a normal apply.
    /// </summary>
    public void ApplyTestSettings(bool? saveAll, bool? rejectUnknown, bool? correctLayout, bool? fuzzy, bool? suggestions, bool? diagnostic, string[]? excludedExecutables, string? hotkey)
    {
        if (saveAll is { } save) _settings.SaveAll = save;
        if (rejectUnknown is { } strict) _settings.StrictUnknownSource = strict;
        if (correctLayout is { } layout) _settings.CorrectLayout = layout;
        if (fuzzy is { } fuzzySearch) _settings.FuzzySearch = fuzzySearch;
        if (suggestions is { } suggest) _settings.Suggestions = suggest;
        if (diagnostic is { } diagnostics) _settings.DiagnosticMode = diagnostics;
        if (excludedExecutables is not null) _settings.ExcludedExecutables = excludedExecutables;
        if (hotkey is not null) _settings.Hotkey = hotkey;
        LoadSettingsControls();
        ApplySettings();
    }

    /// <summary>
    /// Removes the Run entry only if it still holds exactly this process's command.
    /// </summary>
    public void RemoveOwnAutoStart() => ApplyAutoStart(false);

    /// <summary>The named checks of the environment: the bounds policy and this window's title on the current screens.</summary>
    public Dictionary<string, bool> VerifyUiEnvironment()
    {
        // The window's bounds are in device-independent units, so they are multiplied by the DPI
        // scale to match the pixel work areas from WorkAreas. A hidden window passes the title
        // check.
        var checks = WindowBoundsPolicy.Verify();
        var dpi = VisualTreeHelper.GetDpi(this);
        checks["window_title_visible"] = !IsVisible || WindowBoundsPolicy.HasVisibleTitle(
            new Rect(Left * dpi.DpiScaleX, Top * dpi.DpiScaleY, ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY), WorkAreas(), dpi.DpiScaleX, dpi.DpiScaleY);
        checks["theme_resources_present"] = Application.Current.Resources.Contains("WindowBrush") && Application.Current.Resources.Contains("AccentBrush");
        return checks;
    }

    /// <summary>The start-up probe: the environment checks plus what the first render shows.</summary>
    public Dictionary<string, bool> RunUiProbe()
    {
        // The first-render check needs FirstRenderMilliseconds, so it fails if the probe runs
        // before the first ContentRendered.
        var checks = VerifyUiEnvironment();
        checks["window_rendered"] = IsVisible && ActualWidth > 0 && FirstRenderMilliseconds is not null;
        // Compares what the ListBox actually shows with the view model's visible list, so a
        // binding that lags behind is caught.
        checks["cards_listed"] = ViewModel.Cards.Count > 0 && CardList.Items.Count == ViewModel.VisibleItems.Count;
        checks["cards_grouped"] = ViewModel.GroupedItems.Groups?.Count > 0;
        // Temporarily searches a fixed query that should match exactly one demo card, then
        // restores the user's query. In production the check always passes.
        var query = ViewModel.SearchQuery;
        ViewModel.SearchQuery = "Бриф";
        checks["search_narrows_cards"] = ViewModel.IsProduction || ViewModel.VisibleItems.Count == 1;
        ViewModel.SearchQuery = query;
        return checks;
    }

    public object TestListScroll(double? offset)
    {
        // Finds the first ScrollViewer inside the card list. It returns success false if the
        // template has not produced one yet.
        var viewer = FindChild<ScrollViewer>(CardList);
        if (viewer is null) return new { success = false };
        if (offset is { } value)
        {
            viewer.ScrollToVerticalOffset(value);
            // Forces layout so that the offset read back below already reflects the scroll.
            viewer.UpdateLayout();
        }
        return new { success = true, offset = viewer.VerticalOffset, extent = viewer.ExtentHeight, viewport = viewer.ViewportHeight };
    }

    public RecoveryCandidate? ChooseRecovery(IReadOnlyList<RecoveryCandidate> candidates)
    {
        // Only valid copies are offered; damaged counts the rest. For example, 5 candidates with 2
        // invalid give a list of 3 and the note "Повреждённых копий: 2".
        var valid = candidates.Where(x => x.IsValid).ToArray();
        var damaged = candidates.Count - valid.Length;
        if (valid.Length == 0)
        {
            Inform("Пригодных резервных копий нет." + (damaged > 0 ? $" Повреждённых копий: {damaged}." : ""), "Восстановление");
            return null;
        }
        var list = new ListBox
        {
            ItemsSource = valid.Select(x => $"{x.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm} · карточек: {x.ItemCount}, сохранённых: {x.SavedCount}").ToArray(),
            SelectedIndex = 0,
            MaxHeight = 240
        };
        var text = Text("Выберите копию. Текущие файлы библиотеки сохранятся отдельно для отката." + (damaged > 0 ? $" Повреждённых копий: {damaged}." : ""));
        // The list is built from valid in the same order, so SelectedIndex maps directly back into
        // valid. Cancel returns null.
        return Dialog("Восстановление библиотеки", "Восстановить", text, list) && list.SelectedIndex >= 0 ? valid[list.SelectedIndex] : null;
    }

    /// <summary>
    /// Ask defaults to No, so an accidental Enter does not purge. The export note is added only
    /// when the export list may be incomplete.
    /// </summary>
    public bool ConfirmPurge(LocalDataPurgePlan plan, bool transferFilesComplete) => Ask(
        $"Будут удалены файлы профиля: {plan.OwnedFiles.Count} — библиотека, ключ, настройки, заметки, журналы и резервные копии. " +
        $"Ваши экспортированные файлы ({plan.KnownExports.Count}) останутся." +
        (transferFilesComplete ? "" : " Список экспортов может быть неполным; проверьте свои файлы отдельно.") +
        " После удаления приложение закроется. Продолжить?", "Удаление локальных данных");

    public ImportDecision? ConfirmImport(ImportSummary summary)
    {
        // The size is shown in KB with a floor of 1. For example, 300 bytes gives 1 KB and 5000
        // bytes gives 4 KB (integer division).
        var text = Text($"Карточек в файле: {summary.ItemCount}; вложений: {summary.AssetCount}; {Math.Max(1, summary.ByteCount / 1024)} КБ.\n" +
            $"Совпадений с историей: {summary.DuplicateCount}; конфликтов: {summary.ConflictCount}.");
        // Both radio buttons end up in the same StackPanel without a GroupName, so WPF makes them
        // mutually exclusive. The result reads only replace; merge is the default shown state.
        var merge = new RadioButton { Content = "Объединить с текущей историей", IsChecked = true, Margin = new Thickness(0, 0, 0, 4) };
        var replace = new RadioButton { Content = "Заменить историю (прежняя сохранится в резервной копии)", Margin = new Thickness(0, 0, 0, 4) };
        var saveAll = new CheckBox { Content = "Сохранить все загруженные карточки" };
        // A resource reference rather than a fixed brush, so the text follows the current theme.
        foreach (var choice in new Control[] { merge, replace, saveAll }) choice.SetResourceReference(ForegroundProperty, "TextBrush");
        return Dialog("Загрузка истории", "Загрузить", text, merge, replace, saveAll) ? new ImportDecision(replace.IsChecked == true, saveAll.IsChecked == true) : null;
    }

    /// <summary>
    /// The window is created but not shown here; it is handed to UiOperationProgress along with the
    /// cancel callback. The stop button itself only closes the window.
    /// </summary>
    public UiOperationProgress ShowTransferProgress(string title, Action cancel)
    {
        var text = Text("Подготовка…");
        var bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 100, IsIndeterminate = true };
        var stop = new Button { Content = "Отменить", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var window = NewDialog(title, text, bar, stop);
        window.Width = 360;
        window.SizeToContent = SizeToContent.Height;
        stop.Click += (_, _) => window.Close();
        return new UiOperationProgress(window, text, bar, cancel);
    }

    /// <summary>
    /// Runs after the window handle exists, so the DPI can be read, and before the window first
    /// appears.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ThemeManager.ApplyCaption(this);
        // The saved position is used only while its title bar is reachable on a current screen.
        var dpi = VisualTreeHelper.GetDpi(this);
        if (_settings.Left is { } left && _settings.Top is { } top && double.IsFinite(left) && double.IsFinite(top) &&
            WindowBoundsPolicy.HasVisibleTitle(new Rect(left * dpi.DpiScaleX, top * dpi.DpiScaleY, Width * dpi.DpiScaleX, Height * dpi.DpiScaleY), WorkAreas(), dpi.DpiScaleX, dpi.DpiScaleY))
        {
            Left = left;
            Top = top;
        }
        else
        {
            // Fallback position on the primary work area: 16 units from the right edge and centred
            // vertically, with Math.Max keeping it at the edge when the window is larger. For
            // example, a 1920×1040 area with a 550×790 window gives Left 1354 and Top 125.
            var work = SystemParameters.WorkArea;
            Left = work.Left + Math.Max(0, work.Width - Width - 16);
            Top = work.Top + Math.Max(0, (work.Height - Height) / 2);
        }
    }

    private void PanelContentRendered(object? sender, EventArgs e)
    {
        if (FirstRenderMilliseconds is not null) return;
        // Time from process start to the first rendered frame, rounded to two decimals. The guard
        // above makes this a one-time measurement.
        FirstRenderMilliseconds = Math.Round((DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime()).TotalMilliseconds, 2);
        FirstRenderRecorded?.Invoke();
    }

    private void PanelClosing(object? sender, CancelEventArgs e)
    {
        if (_exiting) return;
        // Turns a user close (title bar or Alt+F4) into a hide, so the process keeps running in
        // the tray.
        e.Cancel = true;
        HidePanel("close");
    }

    private void PanelPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown fires before the focused control handles the key. Enter pastes only when
        // focus is inside the list, so Enter in the search box or in settings fields is left
        // alone.
        if (e.Key == Key.Escape) { e.Handled = true; HidePanel("escape"); }
        else if (e.Key == Key.Enter && CardList.IsKeyboardFocusWithin) { e.Handled = true; CardAction("paste"); }
        else if (e.Key == Key.Down && SearchBox.IsKeyboardFocused && CardList.Items.Count > 0)
        {
            e.Handled = true;
            // With no selection, SelectedIndex is -1 and becomes 0. If the container is not
            // generated yet, the cast yields null and nothing gets focus.
            CardList.SelectedIndex = Math.Max(0, CardList.SelectedIndex);
            (CardList.ItemContainerGenerator.ContainerFromIndex(CardList.SelectedIndex) as UIElement)?.Focus();
        }
    }

    private void ViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(HistoryViewModel.SelectedCard) when ViewModel.SelectedCard is { } card:
                // Fire-and-forget: the selection change does not wait for the preview to load.
                _ = ViewModel.RequestPreviewAsync(card);
                break;
            // Published once per refresh, so the source list follows the cards without a rebuild per card.
            case nameof(HistoryViewModel.CountLabel):
                RefreshSources();
                break;
            case nameof(HistoryViewModel.Paused):
                // RuntimeSettings reads Paused from the view model, so listeners must re-read it.
                RuntimeSettingsChanged?.Invoke();
                break;
            case nameof(HistoryViewModel.LayoutMode) when ViewModel.LayoutMode != _appliedLayout:
                // Must run before _appliedLayout changes, because RememberBounds writes into the
                // slot of the applied layout. Reversing the order would store the old size under
                // the new layout.
                RememberBounds();
                _appliedLayout = _settings.LayoutMode = ViewModel.LayoutMode;
                ApplyLayoutSize();
                SaveSettings();
                RuntimeSettingsChanged?.Invoke();
                break;
        }
    }

    private void ApplyLayoutSize()
    {
        var preview = _appliedLayout == "preview";
        // Saved sizes that are non-finite or not positive fall back to 760 (preview) or 550
        // (compact) wide and 790 high. The result is then clamped to the window's minimum size.
        Width = Math.Max(MinWidth, Valid(preview ? _settings.PreviewWidth : _settings.CompactWidth, preview ? 760 : 550));
        Height = Math.Max(MinHeight, Valid(preview ? _settings.PreviewHeight : _settings.CompactHeight, 790));
        LayoutButton.Content = preview ? "Компактно" : "Превью";
    }

    /// <summary>Only the normal state is stored, so maximized bounds never replace the saved ones.</summary>
    private void RememberBounds()
    {
        // A window that is not loaded yet is skipped too, so design-time sizes never overwrite the
        // saved bounds.
        if (WindowState != WindowState.Normal || !IsLoaded) return;
        if (_appliedLayout == "preview") { _settings.PreviewWidth = Width; _settings.PreviewHeight = Height; }
        else { _settings.CompactWidth = Width; _settings.CompactHeight = Height; }
        _settings.Left = Left;
        _settings.Top = Top;
    }

    private void LoadSettingsControls()
    {
        // Unknown theme strings select index 0. ApplySettingsClick reads the chosen item's Tag
        // back into Theme.
        ThemeBox.SelectedIndex = _settings.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        TopmostBox.IsChecked = _settings.Topmost;
        SaveAllBox.IsChecked = _settings.SaveAll;
        StrictSourceBox.IsChecked = _settings.StrictUnknownSource;
        CorrectLayoutBox.IsChecked = _settings.CorrectLayout;
        FuzzyBox.IsChecked = _settings.FuzzySearch;
        SuggestionsBox.IsChecked = _settings.Suggestions;
        DiagnosticBox.IsChecked = _settings.DiagnosticMode;
        AutoStartBox.IsChecked = _settings.AutoStart;
        ExcludedBox.Text = string.Join(", ", _settings.ExcludedExecutables);
        HotkeyBox.Text = _settings.Hotkey;
        NotesHotkeyBox.Text = _settings.NotesHotkey;
    }

    private void ApplySettingsClick(object sender, RoutedEventArgs e)
    {
        _settings.Theme = (string)((ComboBoxItem)ThemeBox.SelectedItem).Tag;
        _settings.Topmost = TopmostBox.IsChecked == true;
        _settings.SaveAll = SaveAllBox.IsChecked == true;
        _settings.StrictUnknownSource = StrictSourceBox.IsChecked == true;
        _settings.CorrectLayout = CorrectLayoutBox.IsChecked == true;
        _settings.FuzzySearch = FuzzyBox.IsChecked == true;
        _settings.Suggestions = SuggestionsBox.IsChecked == true;
        _settings.DiagnosticMode = DiagnosticBox.IsChecked == true;
        // Splits on commas, semicolons and newlines, trims, and drops empty entries. For example,
        // "a.exe; b.exe,,\n" becomes ["a.exe", "b.exe"].
        _settings.ExcludedExecutables = ExcludedBox.Text.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _settings.Hotkey = HotkeyBox.Text.Trim();
        _settings.NotesHotkey = NotesHotkeyBox.Text.Trim();
        // Set first, so that a failure reported while the settings apply stays on screen.
        ViewModel.Message = "Настройки сохранены.";
        // The registry is touched only when the checkbox differs from the stored value, so
        // unrelated applies do not rewrite the Run entry.
        if (_settings.AutoStart != (AutoStartBox.IsChecked == true))
        {
            _settings.AutoStart = AutoStartBox.IsChecked == true;
            ApplyAutoStart(_settings.AutoStart);
        }
        ApplySettings();
    }

    private void ApplySettings()
    {
        // Resources are swapped first, then the caption and the view model's theme-dependent
        // values are refreshed. Saving and announcing come last, so listeners see the stored
        // state.
        ThemeManager.Apply(_settings.Theme);
        ThemeManager.ApplyCaption(this);
        ViewModel.RefreshTheme();
        ViewModel.Topmost = _settings.Topmost;
        SaveSettings();
        RuntimeSettingsChanged?.Invoke();
    }

    /// <summary>Writes or removes this program's own Run entry; an entry that points elsewhere is left alone.</summary>
    private void ApplyAutoStart(bool enabled)
    {
        // The path is quoted. The profile root is added only when one was given explicitly, so the
        // autostarted instance opens the same profile.
        var command = $"\"{Environment.ProcessPath}\"" + (_options.ExplicitProfileRoot ? $" --profile-root \"{_options.ProfileRoot}\"" : "");
        try
        {
            // Opens the key, creating it if absent. Removal deletes only a value equal to the
            // current command, so an entry with another path or profile root remains.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) key.SetValue(Brand.Name, command);
            else if (key.GetValue(Brand.Name) as string == command) key.DeleteValue(Brand.Name, false);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
        { ViewModel.Message = "Не удалось изменить автозапуск. Код: " + exception.GetType().Name; }
    }

    private System.Windows.Forms.NotifyIcon CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть панель", null, (_, _) => ShowPanel("tray"));
        menu.Items.Add("Заметки", null, (_, _) => OpenNotes());
        menu.Items.Add("Выход", null, (_, _) => ExitApplication(0, true));
        // Uses the stock application icon. Left click opens the panel; the menu adds notes and
        // exit.
        var tray = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = Brand.Name, ContextMenuStrip = menu, Visible = true };
        tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowPanel("tray"); };
        return tray;
    }

    private void OpenNotes()
    {
        if (Notes is null) ViewModel.Message = "Заметки недоступны.";
        else Notes.Show();
    }

    private void RefreshSources()
    {
        var selected = ViewModel.SourceFilter;
        // Sources are de-duplicated by exact string and sorted for display in the current culture.
        // Empty sources are left out.
        var sources = ViewModel.Cards.Select(x => x.Source).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.CurrentCulture).ToList();
        // Keeps the active filter listed even when no card carries that source, so the selection
        // is not lost. For example, sources [A, B] with C selected give [A, B, C] and index 3; the
        // +1 accounts for the "all" entry at index 0.
        if (selected != "all" && !sources.Contains(selected)) sources.Add(selected);
        SourceBox.ItemsSource = sources.Select(x => new ComboBoxItem { Content = x, Tag = x }).Prepend(new ComboBoxItem { Content = "Все источники", Tag = "all" }).ToList();
        SourceBox.SelectedIndex = selected == "all" ? 0 : sources.IndexOf(selected) + 1;
    }

    private void SourceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Assigns only on a real change, so rebuilding ItemsSource in RefreshSources does not set
        // the filter again.
        if (SourceBox.SelectedItem is ComboBoxItem { Tag: string source } && source != ViewModel.SourceFilter) ViewModel.SourceFilter = source;
    }

    private void PeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each period item's Tag holds a day count as text, parsed invariantly. The property is
        // set only when the value differs.
        if (PeriodBox.SelectedItem is ComboBoxItem { Tag: string days } && int.Parse(days, System.Globalization.CultureInfo.InvariantCulture) is var value && value != ViewModel.PeriodDays)
            ViewModel.PeriodDays = value;
    }

    private void SearchTextChanged(object sender, TextChangedEventArgs e) =>
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void SuggestionClick(object sender, RoutedEventArgs e)
    {
        // The suggestion text becomes the query, and the caret goes to its end so the user can
        // keep typing.
        ViewModel.SearchQuery = (string)((Button)sender).Content;
        SearchBox.CaretIndex = SearchBox.Text.Length;
        SearchBox.Focus();
    }

    private void CardLoaded(object sender, RoutedEventArgs e)
    {
        // Image previews are requested as each card's container loads, not for every card up
        // front.
        if (((FrameworkElement)sender).DataContext is HistoryCardViewModel { HasImage: true } card) _ = ViewModel.RequestPreviewAsync(card);
    }

    private void CardDoubleClick(object sender, MouseButtonEventArgs e) => CardAction("paste");
    private void PasteClick(object sender, RoutedEventArgs e) => CardAction("paste");
    private void CopyClick(object sender, RoutedEventArgs e) => CardAction("copy");
    private void PlainCopyClick(object sender, RoutedEventArgs e) => CardAction("copy", plainText: true);
    private void PinClick(object sender, RoutedEventArgs e) => CardAction("pin");
    private void ReorderClick(object sender, RoutedEventArgs e) => CardAction("reorder");
    private void DeleteClick(object sender, RoutedEventArgs e) => CardAction("delete");

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        // Unsaving a pinned card also unpins it, so that needs a yes first.
        if (ViewModel.SelectedCard is { IsSaved: true, IsPinned: true } && ActionHandler is not null)
        {
            // Only "yes" sends the save request, marked confirmed; "no" leaves the card as it is.
            if (Ask("Карточка закреплена. Открепить её и убрать из сохранённых?", "Сохранённые")) CardAction("save", confirmed: true);
            return;
        }
        CardAction("save");
    }

    private void RenameClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedCard is not { } card) { ViewModel.Message = "Выберите карточку."; return; }
        // MaxLength 500 limits the label. Focus and select-all wait for Loaded, because the box is
        // not in a window before then.
        var box = new TextBox { Text = card.Title, MinWidth = 320, MaxLength = 500 };
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        if (Dialog("Подпись карточки", "Сохранить", Text("Подпись видна в списке и находится поиском."), box)) CardAction("rename", value: box.Text.Trim());
    }

    private async void UndoClick(object sender, RoutedEventArgs e)
    {
        // In the demo, undo is done by the view model; otherwise it goes to the handler.
        if (ActionHandler is null) ViewModel.UndoDelete();
        else await RunAsync(new UiActionRequest("undo", ""));
    }

    private async void ClearUnsavedClick(object sender, RoutedEventArgs e) => await RunAsync(new UiActionRequest("clear_unsaved", ""));

    private async void ClearAllClick(object sender, RoutedEventArgs e)
    {
        // Clearing everything asks first and sends Confirmed; clearing only unsaved cards does not
        // ask.
        if (Ask("Удалить все карточки, включая сохранённые и закреплённые?", "Очистить всё")) await RunAsync(new UiActionRequest("clear_all", "", Confirmed: true));
    }

    private async void SaveCurrentClick(object sender, RoutedEventArgs e) => await RunAsync(new UiActionRequest("save-current", ""));

    /// <summary>
    /// Sends the selected card's id, or an empty id when none is selected. Format and scope come
    /// from the Tags of the chosen items.
    /// </summary>
    private async void ExportClick(object sender, RoutedEventArgs e) => await RunAsync(new UiActionRequest("export", ViewModel.SelectedCard?.Id ?? "",
        Format: (string)((ComboBoxItem)ExportFormatBox.SelectedItem).Tag, Scope: (string)((ComboBoxItem)ExportScopeBox.SelectedItem).Tag));

    private async void ImportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Загрузка истории", Filter = "Файл истории (*.cliphist)|*.cliphist" };
        // Only .cliphist files are offered. A cancelled dialog sends nothing.
        if (dialog.ShowDialog(this) == true) await RunAsync(new UiActionRequest("import", "", Value: dialog.FileName));
    }

    private async void RecoverClick(object sender, RoutedEventArgs e) => await RunAsync(new UiActionRequest("recover", ""));

    private async void PurgeClick(object sender, RoutedEventArgs e) => await RunAsync(new UiActionRequest("purge", ""));

    private async void ReportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Title = "Обезличенный отчёт", Filter = "JSON (*.json)|*.json", FileName = "buffer-report.json", OverwritePrompt = true };
        if (dialog.ShowDialog(this) == true) await RunAsync(new UiActionRequest("diagnostics", "", Value: dialog.FileName));
    }

    private void NotesClick(object sender, RoutedEventArgs e) => OpenNotes();

    private void LayoutClick(object sender, RoutedEventArgs e) => ViewModel.LayoutMode = ViewModel.IsPreview ? "compact" : "preview";

    /// <summary>Runs an action on the selected card; the demo changes its own cards instead.</summary>
    private async void CardAction(string action, bool plainText = false, string? value = null, bool confirmed = false)
    {
        // Every card action needs a selection. Without one, only a message is shown.
        if (ViewModel.SelectedCard is not { } card) { ViewModel.Message = "Выберите карточку."; return; }
        if (ActionHandler is null)
        {
            // The demo handles four actions locally. Any other action falls through to RunAsync,
            // which reports it as unavailable in the demo.
            switch (action)
            {
                case "save": ViewModel.ToggleSave(card); return;
                case "pin": ViewModel.TogglePin(card); return;
                case "reorder": ViewModel.MovePinnedUp(card); return;
                case "delete": ViewModel.PrepareRemoval(card); ViewModel.DeleteSelected(); return;
            }
        }
        // The removal is prepared before the request is sent in production, just as the demo path
        // does before deleting.
        if (action == "delete") ViewModel.PrepareRemoval(card);
        await RunAsync(new UiActionRequest(action, card.Id, plainText, Value: value, Confirmed: confirmed));
    }

    private async Task RunAsync(UiActionRequest request)
    {
        if (ActionHandler is not { } handler)
        {
            ViewModel.Message = "В демонстрационном режиме это действие недоступно.";
            return;
        }
        try
        {
            // Errors show only the exception's type name. A result asking to hide reports the hide
            // with the "paste" trigger.
            var result = await handler(request);
            ViewModel.Message = result.Message;
            if (result.HidePanel) HidePanel("paste");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ViewModel.Message = "Действие не выполнено. Код: " + exception.GetType().Name;
        }
    }

    /// <summary>
    /// The box gets this window as owner only while it is visible, since a hidden owner would hide
    /// the box too. The default button is No.
    /// </summary>
    private bool Ask(string text, string title) =>
        (IsVisible ? MessageBox.Show(this, text, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)) == MessageBoxResult.Yes;

    private void Inform(string text, string title)
    {
        if (IsVisible) MessageBox.Show(this, text, title, MessageBoxButton.OK, MessageBoxImage.Information);
        else MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>A modal dialog with the given body and a confirm and a cancel button.</summary>
    private bool Dialog(string title, string confirm, params UIElement[] body)
    {
        // IsDefault maps Enter to confirm and IsCancel maps Escape to cancel. Only the confirm
        // click sets DialogResult true, so closing any other way returns false.
        var ok = new Button { Content = confirm, IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 12, 8, 0) };
        var cancel = new Button { Content = "Отмена", IsCancel = true, MinWidth = 90, Margin = new Thickness(0, 12, 0, 0) };
        var dialog = NewDialog(title, [.. body, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } }]);
        dialog.SizeToContent = SizeToContent.WidthAndHeight;
        ok.Click += (_, _) => dialog.DialogResult = true;
        return dialog.ShowDialog() == true;
    }

    private Window NewDialog(string title, params UIElement[] body)
    {
        var panel = new StackPanel { Margin = new Thickness(16), MaxWidth = 480 };
        foreach (var element in body) panel.Children.Add(element);
        // A hidden panel cannot own the dialog, so the dialog is then centred on the screen
        // instead.
        var window = new Window
        {
            Title = title,
            Content = panel,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = IsVisible ? this : null,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };
        window.SetResourceReference(BackgroundProperty, "WindowBrush");
        window.SetResourceReference(ForegroundProperty, "TextBrush");
        return window;
    }

    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

    /// <summary>
    /// Working areas of all screens in device pixels, as the Forms API reports them.
    /// </summary>
    private static Rect[] WorkAreas() =>
        [.. System.Windows.Forms.Screen.AllScreens.Select(x => new Rect(x.WorkingArea.X, x.WorkingArea.Y, x.WorkingArea.Width, x.WorkingArea.Height))];

    /// <summary>
    /// For example, NaN, infinity, 0 or -5 fall back; 600 is kept.
    /// </summary>
    private static double Valid(double value, double fallback) => double.IsFinite(value) && value > 0 ? value : fallback;

    /// <summary>
    /// Depth-first search: each child is checked, then its subtree, before the next sibling. The
    /// first match is returned, or null if none.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if ((child as T ?? FindChild<T>(child)) is { } found) return found;
        }
        return null;
    }
}
