using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Buffer.Windows;

/// <summary>
/// An STA thread with its own WPF dispatcher and one message-only listener window. The setup
/// callback runs on that thread before the constructor returns.
/// </summary>
public sealed class StaHost
{
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Dispatcher Dispatcher { get; }
    public ClipboardListener Listener { get; }
    /// <summary>Completes when the host thread has ended.</summary>
    public Task Completion => _completion.Task;

    public StaHost(bool listenToClipboard, Action<ClipboardListener, Dispatcher> setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        Dispatcher? dispatcher = null;
        ClipboardListener? listener = null;
        ExceptionDispatchInfo? failure = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                try
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    listener = new ClipboardListener(listenToClipboard);
                    setup(listener, dispatcher);
                }
                catch (Exception exception)
                {
                    failure = ExceptionDispatchInfo.Capture(exception);
                    listener?.Close();
                }
                finally { ready.Set(); }
                if (failure is null) Dispatcher.Run();
            }
            finally { _completion.TrySetResult(); }
        }) { IsBackground = true, Name = "Buffer.StaHost" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        failure?.Throw();
        Dispatcher = dispatcher!;
        Listener = listener!;
    }

    /// <summary>
    /// Raises the listener's Closing, releases its window and shuts the dispatcher down, all on the
    /// host thread. Later calls do nothing.
    /// </summary>
    public void RequestShutdown()
    {
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (Dispatcher.HasShutdownStarted) return;
            Listener.Close();
            Dispatcher.InvokeShutdown();
        });
    }
}

/// <summary>
/// A message-only window. It raises ClipboardChanged for WM_CLIPBOARDUPDATE when it was created to
/// listen to the clipboard, and HotkeyPressed for WM_HOTKEY.
/// </summary>
public sealed class ClipboardListener
{
    private const int ClipboardUpdate = 0x031D, Hotkey = 0x0312;
    /// <summary>HWND_MESSAGE: the parent that makes a window message-only.</summary>
    private const nint MessageOnlyParent = -3;
    [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(nint window);
    [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(nint window);
    private readonly HwndSource _source;
    private readonly bool _listening;
    private bool _closed;

    public nint Handle => _source.Handle;
    public event Action<uint>? ClipboardChanged;
    public event Action<int>? HotkeyPressed;
    public event Action? Closing;

    internal ClipboardListener(bool listenToClipboard)
    {
        _source = new HwndSource(new HwndSourceParameters("Buffer.ClipboardListener") { ParentWindow = MessageOnlyParent, WindowStyle = 0, Width = 0, Height = 0 });
        _source.AddHook(WindowProcedure);
        if (listenToClipboard && !AddClipboardFormatListener(Handle))
        {
            var error = Marshal.GetLastWin32Error();
            _source.Dispose();
            throw new Win32Exception(error);
        }
        _listening = listenToClipboard;
    }

    private nint WindowProcedure(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == ClipboardUpdate && _listening) { handled = true; ClipboardChanged?.Invoke(ClipboardNative.SequenceNumber); }
        else if (message == Hotkey) { handled = true; HotkeyPressed?.Invoke((int)wParam); }
        return 0;
    }

    internal void Close()
    {
        if (_closed) return;
        _closed = true;
        Closing?.Invoke();
        if (_listening) RemoveClipboardFormatListener(Handle);
        _source.Dispose();
    }
}
