/*
 * Registers one system-wide hotkey on a StaHost listener window and passes each press to a
 * callback, together with the foreground window captured at that moment. Register parses the text
 * first, then on the host dispatcher registers the unused id before releasing the old one, so a
 * failed change keeps the previous hotkey. Closing the listener unregisters the active id, and
 * callback exceptions become an operation.failed event.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Buffer.Core;
namespace Buffer.Windows;
public sealed record HotkeyRegistrationResult(bool Success,string? ReasonCode=null,string? ActiveHotkey=null);
public sealed class HotkeyService : IDisposable, IAsyncDisposable
{
    [DllImport("user32.dll",SetLastError=true)]private static extern bool RegisterHotKey(nint window,int id,uint modifiers,uint virtualKey);
    [DllImport("user32.dll")]private static extern bool UnregisterHotKey(nint window,int id);
    private readonly Action<WindowIdentity> _callback;
    private readonly IEventSink _events;
    private readonly StaHost _host;
    private int _activeId;
    private string? _activeHotkey;
    private bool _disposed;

    public HotkeyService(Action<WindowIdentity> callback,IEventSink? events=null)
    {
        ArgumentNullException.ThrowIfNull(callback);_callback=callback;_events=events??new NullEventSink();
        _host=new StaHost(false,(listener,_)=>{
        listener.Closing+=()=>{if(_activeId!=0)UnregisterHotKey(listener.Handle,_activeId);_activeId=0;};
        listener.HotkeyPressed+=id=>{if(id!=_activeId||_disposed)return;var identity=WindowIdentity.CaptureForeground();try{_callback(identity);}catch{_events.Emit("operation.failed","error","operation.failed",new Dictionary<string,object?>{["operation_kind"]="hotkey",["error_code"]="unknown",["recoverable"]=true});}};
        });
    }
    public HotkeyRegistrationResult Register(string combination)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        if(!TryParse(combination,out var modifiers,out var key))return RegistrationFailure("hotkey.invalid");
        // A combination equal to the active one, ignoring case, succeeds without re-registering;
        // "Ctrl+V" and "Control+V" still count as different strings. Error 1409 becomes
        // hotkey.conflict.
        return _host.Dispatcher.Invoke(()=>{if(string.Equals(_activeHotkey,combination,StringComparison.OrdinalIgnoreCase))return new HotkeyRegistrationResult(true,null,_activeHotkey);var id=_activeId==1?2:1;if(!RegisterHotKey(_host.Listener.Handle,id,modifiers|0x4000,key))return RegistrationFailure(Marshal.GetLastWin32Error()==1409?"hotkey.conflict":"hotkey.registration_failed");if(_activeId!=0)UnregisterHotKey(_host.Listener.Handle,_activeId);_activeId=id;_activeHotkey=combination;_events.Emit("hotkey.registration","success",null,new Dictionary<string,object?>{["registration_outcome"]="registered"});return new HotkeyRegistrationResult(true,null,_activeHotkey);});
    }
    private HotkeyRegistrationResult RegistrationFailure(string reason){
        // hotkey.registration_failed is also logged with outcome "invalid", and the result reports
        // whichever hotkey is still active.
        _events.Emit("hotkey.registration","rejected",reason,new Dictionary<string,object?>{["registration_outcome"]=reason=="hotkey.conflict"?"conflict":"invalid"});
        return new(false,reason,_activeHotkey);
    }
    public static bool TryParse(string? combination,out uint modifiers,out uint virtualKey)
    {
        modifiers=0;virtualKey=0;
        if(string.IsNullOrWhiteSpace(combination))return false;
        // Needs at least one modifier and a key. Example: "Ctrl+Shift+V" gives modifiers 0x6 and
        // key 0x56.
        var parts=combination.Split('+',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        if(parts.Length<2)return false;
        {
        // Only Ctrl/Control, Alt and Shift are allowed, each once; "Ctrl+Ctrl+V" and "Win+V" both
        // fail.
        foreach(var modifier in parts[..^1]){var next=modifier.ToUpperInvariant() switch{"CTRL" or "CONTROL"=>0x2u,"ALT"=>0x1u,"SHIFT"=>0x4u,_=>0u};if(next==0||(modifiers&next)!=0)return false;modifiers|=next;}
        // A single ASCII letter or digit maps to its upper-case character code. Other names go
        // through the WPF Key enum, minus F12, and a zero or listed key code then fails.
        var key=parts[^1];if(key.Length==1&&char.IsAsciiLetterOrDigit(key[0]))virtualKey=char.ToUpperInvariant(key[0]);
        else if(Enum.TryParse<Key>(key,true,out var parsed)&&parsed!=Key.F12)virtualKey=(uint)KeyInterop.VirtualKeyFromKey(parsed);
        }return virtualKey!=0 && virtualKey is not (0x10 or 0x11 or 0x12 or 0x5B or 0x5C or 0x7B);
    }
    /// <summary>
    /// Dispose only requests host shutdown; DisposeAsync also waits for the host thread to finish.
    /// </summary>
    public void Dispose(){if(_disposed)return;_disposed=true;_host.RequestShutdown();}public async ValueTask DisposeAsync(){Dispose();await _host.Completion.ConfigureAwait(false);}
}
