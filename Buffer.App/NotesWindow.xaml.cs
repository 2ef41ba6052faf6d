/*
 * Runs the notes editor: a searchable list of notes beside a text box that writes into a NoteStore
 * on every edit. The constructor builds a filtered view and a 700 ms save timer, and
 * InitializeAsync must load the store before anything can be edited. Edits upsert at once and
 * restart the timer. Timer ticks, hiding, deactivation and note switches call FlushAsync to
 * persist pending changes. The _switching flag makes the editor and selection handlers ignore
 * changes that the code makes itself. Window bounds live in UiSettings and are persisted through
 * the supplied callback.
 */
using Buffer.Core;
using System.Runtime.InteropServices;
using System.Windows; using System.Windows.Controls; using System.Windows.Input;

namespace Buffer.App;

public partial class NotesWindow : Window
{
    /// <summary>
    /// Set only by Shutdown, so that NotesClosing lets the window close instead of hiding it.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Native window-manager call, used once in OnSourceInitialized.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    private const string IdleStatus = "Заметки сохраняются автоматически · Esc — скрыть";
    private readonly NoteStore _store;
    private readonly UiSettings _settings;
    private readonly System.Action _saveSettings;
    private readonly System.Collections.ObjectModel.ObservableCollection<NoteListItem> _items = [];
    private readonly System.ComponentModel.ICollectionView _view;
    private readonly System.Windows.Threading.DispatcherTimer _saveTimer;
    /// <summary>
    /// Id of the note in the editor. A fresh Guid that is not yet in the store stands for a blank
    /// draft, and Upsert creates the note on the first edit.
    /// </summary>
    private System.Guid _currentId = System.Guid.NewGuid();
    /// <summary>
    /// True while code sets editor text, selection or the view, so that EditorChanged and
    /// NoteSelectionChanged skip those events.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// False until the store loads and again after Shutdown; while false, edits and saves are
    /// skipped.
    /// </summary>
    private bool _available;
    public bool IsAvailable => _available;

    public NotesWindow(NoteStore store, UiSettings settings, System.Action saveSettings)
    {
        ArgumentNullException.ThrowIfNull(store); ArgumentNullException.ThrowIfNull(settings); ArgumentNullException.ThrowIfNull(saveSettings); _store = store; _settings = settings; _saveSettings = saveSettings;
        InitializeComponent(); _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_items);
        // The open note always passes the filter, so it never drops out of the list while being
        // edited. A blank query shows every note; otherwise the filter does a case-insensitive
        // substring match in the current culture.
        _view.Filter = x => x is NoteListItem item && (item.Id == _currentId || SearchBox.Text.Trim() is not { Length: > 0 } query || item.Text.Contains(query, System.StringComparison.CurrentCultureIgnoreCase));
        NotesList.ItemsSource = _view; EditorBox.MaxLength = NoteStore.MaxNoteChars;
        // Each tick calls FlushAsync, which stops the timer, so one save follows each burst of
        // typing. Stop leaves the timer idle until the first edit starts it.
        _saveTimer = new(System.TimeSpan.FromMilliseconds(700), System.Windows.Threading.DispatcherPriority.Background, async (_, _) => await FlushAsync(), Dispatcher); _saveTimer.Stop();
        // The window stays disabled with a loading message until InitializeAsync succeeds.
        SetAvailable(false); StatusText.Text = "Загрузка заметок…";
    }

    public async System.Threading.Tasks.Task InitializeAsync()
    {
        // A load failure of the listed kinds leaves the window unavailable, so no later flush can
        // save over the notes file. Any other exception reaches the caller.
        try
        {
            await _store.LoadAsync(); foreach (var note in _store.Notes) _items.Add(new NoteListItem(note));
            // force is needed because the blank editor would otherwise keep the constructor's
            // draft id.
            SetAvailable(true); StartNewNote(force: true); SetStatus(IdleStatus);
        }
        catch (System.Exception exception) when (exception is HistoryOperationException or System.IO.IOException or System.UnauthorizedAccessException)
        { SetAvailable(false); SetStatus("Не удалось открыть заметки. Файл заметок не изменён и не будет перезаписан. Код: " + Code(exception), true); }
    }

    public void SetHotkeyLabel(string hotkey) => HotkeyLabel.Text = string.IsNullOrWhiteSpace(hotkey) ? "сочетание не назначено" : hotkey;
    public void ShowForInput()
    {
        RestoreWindowBounds(); Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate();
        // Without force, an empty draft that is not in the store is kept. When the store is not
        // loaded, focus goes to search because the editor is disabled.
        if (_available) { StartNewNote(force: false); EditorBox.Focus(); } else SearchBox.Focus();
    }
    /// <summary>
    /// Bounds are recorded while the window is still shown. The save is started without awaiting,
    /// and its failure is reported through the status line.
    /// </summary>
    public void HideNotes() { RememberWindowBounds(); Hide(); _ = FlushAsync(); }
    /// <summary>
    /// Synchronous save for shutdown: it blocks on SaveAsync and silently ignores the recognized
    /// save failures, so no status is shown.
    /// </summary>
    public void FlushNow()
    {
        _saveTimer.Stop(); if (!_available || !_store.HasUnsavedChanges) return;
        try { _store.SaveAsync().GetAwaiter().GetResult(); }
        catch (Exception exception) when (IsSaveFailure(exception)) { }
    }
    /// <summary>
    /// Flushing runs while the window is still available. Disabling afterwards stops further saves,
    /// and _exiting lets Close through NotesClosing. Bounds are stored only if the window is
    /// visible.
    /// </summary>
    public void Shutdown() { FlushNow(); SetAvailable(false); _exiting = true; if (IsVisible) RememberWindowBounds(); Close(); }

    /// <summary>
    /// On success the status shows the save time. On a recognized failure it shows a coded error
    /// while the text stays in the editor, and the next edit restarts the timer to try again.
    /// </summary>
    private async System.Threading.Tasks.Task FlushAsync()
    {
        _saveTimer.Stop(); if (!_available || !_store.HasUnsavedChanges) return;
        try { await _store.SaveAsync(); SetStatus("Сохранено в " + System.DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture) + " · Esc — скрыть"); }
        catch (System.Exception exception) when (IsSaveFailure(exception)) { SetStatus("Не удалось сохранить заметку. Текст остаётся в окне — продолжите ввод для повторной попытки или скопируйте его. Код: " + Code(exception), true); }
    }

    private void StartNewNote(bool force)
    {
        // Without force, a blank draft whose id is not yet stored is kept, so repeated opens do
        // not create new ids. Otherwise a new id and an empty editor replace it, and the refresh
        // re-evaluates the old note against the search.
        if (!force && string.IsNullOrWhiteSpace(EditorBox.Text) && !_store.Notes.Any(x => x.Id == _currentId)) return;
        _currentId = System.Guid.NewGuid(); ShowInEditor(string.Empty); _switching = true; NotesList.SelectedItem = null; _view.Refresh(); _switching = false; UpdateState();
    }
    private void ShowInEditor(string text)
    {
        // Undo is turned off while Text is set, so loading another note does not become an
        // undoable edit. The caret and scroll then move to the end.
        _switching = true; try { EditorBox.IsUndoEnabled = false; EditorBox.Text = text; EditorBox.IsUndoEnabled = true; EditorBox.CaretIndex = text.Length; EditorBox.ScrollToEnd(); }
        finally { _switching = false; }
    }
    private void EditorChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder updates even during switches; the store is written only for user edits
        // while the window is available.
        EditorPlaceholder.Visibility = EditorBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; if (_switching || !_available) return;
        Note? saved;
        // Only the limit code is handled here: the typed text stays in the editor but is not
        // stored. Other store errors propagate.
        try { saved = _store.Upsert(_currentId, EditorBox.Text); }
        catch (HistoryOperationException exception) when (exception.Code == "notes.limit_reached")
        { SetStatus($"Достигнут предел: {NoteStore.MaxNotes:N0} заметок. Удалите ненужные, чтобы сохранить новую.", true); return; }
        var item = _items.FirstOrDefault(x => x.Id == _currentId);
        // The row changes below run under _switching, so the selection events they raise do not
        // switch notes.
        _switching = true; try
        {
            // A null result removes any row for the current id. A new note is inserted at the top,
            // and an edited one is refreshed and moved to index 0, so the list runs from the most
            // recently edited.
            if (saved is null) { if (item is not null) _items.Remove(item); }
            else if (item is null) { item = new NoteListItem(saved); _items.Insert(0, item); NotesList.SelectedItem = item; }
            else { item.Update(saved); var index = _items.IndexOf(item); if (index > 0) _items.Move(index, 0); NotesList.SelectedItem = item; }
        }
        finally { _switching = false; }
        // Scrolling runs after _switching is cleared, and only when a row still exists.
        if (item is not null && saved is not null) NotesList.ScrollIntoView(item);
        // Restarting the timer means the save happens 700 ms after the last keystroke.
        SetStatus("Сохранение…"); _saveTimer.Stop(); _saveTimer.Start(); UpdateState();
    }
    private void NoteSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores code-driven changes, a cleared selection and reselecting the note already open.
        if (_switching || NotesList.SelectedItem is not NoteListItem item || item.Id == _currentId) return;
        // The previous note's edits are flushed without awaiting before the id changes. The
        // refresh re-applies the filter with the new id, and the item is then selected again.
        _ = FlushAsync(); _currentId = item.Id; ShowInEditor(item.Text); _switching = true; _view.Refresh(); NotesList.SelectedItem = item; _switching = false; UpdateState();
    }
    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // The refresh runs under _switching, so selection changes caused by filtering do not open
        // another note.
        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _switching = true; _view.Refresh(); _switching = false; UpdateState();
    }
    private void NewNoteClick(object sender, RoutedEventArgs e) { StartNewNote(force: true); EditorBox.Focus(); }
    private async void DeleteClick(object sender, RoutedEventArgs e)
    {
        // Deletes only a note that already has a row; a blank draft has nothing to delete.
        if (!_available || _items.FirstOrDefault(x => x.Id == _currentId) is not { } item) return;
        if (MessageBox.Show(this, "Удалить заметку «" + item.Title + "»? Восстановить её будет нельзя.", "Заметки", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The row removal and the new blank note come before the awaited save. "Deleted" is
        // reported only when nothing is left unsaved, because a failed flush has already shown its
        // own error.
        _store.Delete(item.Id); _switching = true; _items.Remove(item); _switching = false; StartNewNote(force: true); EditorBox.Focus(); await FlushAsync();
        if (!_store.HasUnsavedChanges) SetStatus("Заметка удалена.");
    }
    private void CopyClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EditorBox.Text)) return;
        // copy: true keeps the text on the clipboard after the app exits. SavedBrush overrides the
        // muted brush that SetStatus has just applied.
        try { Clipboard.SetDataObject(EditorBox.Text, copy: true); SetStatus("Текст заметки скопирован в буфер обмена."); StatusText.SetResourceReference(TextBlock.ForegroundProperty, "SavedBrush"); }
        catch (System.Runtime.InteropServices.ExternalException) { SetStatus("Буфер обмена занят другим приложением. Повторите копирование через несколько секунд.", true); }
    }
    private void HideClick(object sender, RoutedEventArgs e) => HideNotes();
    private void NotesPreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Esc first clears a focused search box that has text; otherwise it hides the window.
        if (e.Key == Key.Escape) { e.Handled = true; if (SearchBox.IsKeyboardFocused && SearchBox.Text.Length > 0) SearchBox.Clear(); else HideNotes(); return; }
        if (control && e.Key == Key.N && _available) { e.Handled = true; StartNewNote(force: true); EditorBox.Focus(); return; }
        if (control && e.Key == Key.F) { e.Handled = true; SearchBox.Focus(); SearchBox.SelectAll(); return; }
        // Down from the search box selects the first visible row and moves focus to its container.
        if (e.Key == Key.Down && SearchBox.IsKeyboardFocused && NotesList.Items.Count > 0)
        { e.Handled = true; NotesList.SelectedIndex = 0; (NotesList.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.UIElement)?.Focus(); }
    }
    /// <summary>
    /// Closing is turned into hiding unless Shutdown has set _exiting.
    /// </summary>
    private void NotesClosing(object? sender, System.ComponentModel.CancelEventArgs e) { if (_exiting) return; e.Cancel = true; HideNotes(); }
    private void NotesDeactivated(object? sender, System.EventArgs e) => _ = FlushAsync();
    private void SetAvailable(bool available)
    { _available = available; NewNoteButton.IsEnabled = SearchBox.IsEnabled = EditorBox.IsEnabled = available; UpdateState(); }
    private void UpdateState()
    {
        // Delete needs the open note to have a row; Copy needs non-blank editor text.
        bool selected = _available && _items.Any(x => x.Id == _currentId); DeleteButton.IsEnabled = selected; CopyButton.IsEnabled = _available && !string.IsNullOrWhiteSpace(EditorBox.Text);
        EmptyListText.Text = _items.Count == 0 ? "Заметок пока нет.\nНачните вводить текст справа." : "Ничего не найдено";
        // The message tells "no notes yet" apart from "no search hits", and it appears only when
        // the filtered view is empty.
        EmptyListText.Visibility = _available && NotesList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Errors use TextBrush and semibold text; other messages use MutedBrush and normal weight.
    /// </summary>
    private void SetStatus(string text, bool error = false)
    { StatusText.Text = text; StatusText.SetResourceReference(TextBlock.ForegroundProperty, error ? "TextBrush" : "MutedBrush"); StatusText.FontWeight = error ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal; }
    private void RestoreWindowBounds()
    {
        var work = SystemParameters.WorkArea;
        // A width that is not a positive finite number falls back to 760, then is clamped to the
        // work area. Ordering the bounds with Min and Max keeps Clamp valid even when the work
        // area is narrower than MinWidth.
        Width = System.Math.Clamp(Valid(_settings.NotesWidth, 760), System.Math.Min(MinWidth, work.Width), System.Math.Max(MinWidth, work.Width));
        Height = System.Math.Clamp(Valid(_settings.NotesHeight, 560), System.Math.Min(MinHeight, work.Height), System.Math.Max(MinHeight, work.Height));
        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // The saved position is used only when the point 80 right of and 20 below its top-left
        // corner lies inside the virtual screen bounds. For example, a left of -3000 on a single
        // screen starting at 0 fails, and the window is centred instead.
        if (_settings.NotesLeft is { } left && _settings.NotesTop is { } top && double.IsFinite(left) && double.IsFinite(top) && virtualScreen.Contains(new System.Windows.Point(left + 80, top + 20)))
        { Left = left; Top = top; }
        else { Left = work.Left + System.Math.Max(0, (work.Width - Width) / 2); Top = work.Top + System.Math.Max(0, (work.Height - Height) / 2); }
    }
    private void RememberWindowBounds()
    {
        // Minimized or maximized bounds are not stored. Normal bounds are persisted right away
        // through the callback.
        if (WindowState != WindowState.Normal) return; _settings.NotesWidth = Width; _settings.NotesHeight = Height; _settings.NotesLeft = Left; _settings.NotesTop = Top; _saveSettings();
    }
    /// <summary>
    /// The native handle exists from this point on, so the window attribute is set here.
    /// </summary>
    protected override void OnSourceInitialized(System.EventArgs e) { base.OnSourceInitialized(e); int value = 2; DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref value, sizeof(int)); }
    private static double Valid(double value, double fallback) => double.IsFinite(value) && value > 0 ? value : fallback;
    /// <summary>
    /// Exception kinds treated as recoverable save errors; any other kind propagates.
    /// </summary>
    private static bool IsSaveFailure(System.Exception exception) => exception is System.IO.IOException or System.UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or HistoryOperationException;
    /// <summary>
    /// The store's own code is used when there is one; other types map to fixed codes, with any
    /// remaining type reported as storage.write_failed.
    /// </summary>
    private static string Code(System.Exception exception) => exception is HistoryOperationException operation ? operation.Code : exception is System.UnauthorizedAccessException ? "storage.permission_denied" : exception is System.Security.Cryptography.CryptographicException ? "notes.protection_failed" : "storage.write_failed";
}
