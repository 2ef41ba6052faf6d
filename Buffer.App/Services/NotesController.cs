/*
 * Owns the notes window and its global hotkey. The constructor builds the window over a note store
 * under the profile root and subscribes to the main window's settings-changed and exiting events.
 * InitializeAsync must run before any hotkey exists, and each later settings change re-registers
 * it and reports the outcome. Dispose unsubscribes and shuts the window down once.
 */
using Buffer.Core;
using Buffer.Windows;
using System.Windows;

namespace Buffer.App.Services;

internal sealed class NotesController : IDisposable
{
    private readonly UiSettings _settings;
    private readonly MainWindow _main;
    private readonly NotesWindow _window;
    private HotkeyService? _hotkey;
    private bool _disposed;

    public NotesController(AppOptions options, UiSettings settings, MainWindow main)
    {
        _settings = settings; _main = main;
        _window = new(new NoteStore(options.ProfileRoot, new DpapiDataProtector()), settings, main.SaveSettings);
        _window.SetHotkeyLabel(null);
        _main.RuntimeSettingsChanged += ApplyHotkey;
        _main.ApplicationExiting += Dispose;
    }

    public string? ActiveHotkey { get; private set; }

    public async Task InitializeAsync()
    {
        await _window.InitializeAsync();
        // Toggle is queued on the window's dispatcher rather than called directly from the hotkey
        // callback.
        _hotkey = new HotkeyService(_ => _window.Dispatcher.BeginInvoke(Toggle));
        ApplyHotkey();
    }

    public void Show()
    {
        if (!_disposed)
        {
            _window.ShowForInput();
        }
    }

    public void Toggle()
    {
        if (_disposed) return;
        // A visible but unfocused window is activated instead of hidden, so the hotkey hides notes
        // only when they already have focus.
        if (_window.IsVisible && _window.IsActive) _window.HideNotes(); else _window.ShowForInput();
    }

    private void ApplyHotkey()
    {
        // Settings changes before InitializeAsync are ignored; InitializeAsync applies the current
        // setting itself.
        if (_hotkey is null || _disposed) return;
        var result = _hotkey.Register(_settings.NotesHotkey);
        // The label and main window show the hotkey the service reports as active, not the
        // requested setting.
        ActiveHotkey = result.ActiveHotkey;
        _window.SetHotkeyLabel(ActiveHotkey);
        _main.UpdateNotesHotkey(ActiveHotkey);
        if (!result.Success)
        {
            _main.ViewModel.Message = (result.ReasonCode == "hotkey.conflict" ? "Сочетание для заметок занято другой программой." : "Сочетание для заметок не распознано.") +
                " Измените его в настройках; заметки открываются кнопкой в заголовке и через трей.";
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _main.RuntimeSettingsChanged -= ApplyHotkey;
        _main.ApplicationExiting -= Dispose;
        _hotkey?.Dispose(); _hotkey = null;
        _window.Shutdown();
    }
}
