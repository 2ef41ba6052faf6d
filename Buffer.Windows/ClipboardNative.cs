/*
 * Wraps Win32 clipboard calls so a set of formats can be written as global-memory blocks and later
 * read back or inspected only while the clipboard's owner window and sequence number still match
 * what the caller expects. Write opens the clipboard with retries, empties it, hands over one
 * block per format and returns the new sequence number. ReadExpected copies the allowed formats
 * under a byte cap, InspectExpected lists format ids and reads the privacy flags, and
 * PrivacyRejection turns a snapshot into a reason code. Both reading paths check owner and
 * sequence right after opening and the sequence again before closing, so a change during the read
 * throws instead of returning mixed data.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace Buffer.Windows;

/// <summary>
/// One clipboard format as read: its id, its name and its raw bytes.
/// </summary>
public sealed record NativeClipboardFormatData(uint FormatId, string FormatName, byte[] Data);
/// <summary>
/// Sequence and Owner hold the expected values the caller passed in, stored only after the live
/// clipboard matched them.
/// </summary>
public sealed record NativeClipboardSnapshot(uint Sequence, nint Owner, IReadOnlyList<NativeClipboardFormatData> Formats);
/// <summary>
/// IncludeInHistory and UploadToCloud are null when their format is absent, and false when its data
/// is missing or shorter than four bytes.
/// </summary>
public sealed record NativeClipboardMetadata(uint Sequence, nint Owner, IReadOnlyList<uint> Formats, bool ExcludedFromMonitor, bool? IncludeInHistory, bool? UploadToCloud);
public static class ClipboardNative
{
    /// <summary>
    /// Predefined format ids; FormatName gives these four fixed CF_ names instead of asking the
    /// system.
    /// </summary>
    public const uint UnicodeText = 13, Dib = 8, DibV5 = 17, FileDrop = 15;
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint window);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint EnumClipboardFormats(uint previous);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] private static extern nint GetClipboardOwner();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClipboardFormatName(uint format, StringBuilder name, int capacity);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
    public static uint SequenceNumber => GetClipboardSequenceNumber();
    public static nint Owner => GetClipboardOwner();
    /// <summary>
    /// Each getter registers its name again on every access; registering an already registered name
    /// returns the existing id, so repeated calls give the same value.
    /// </summary>
    public static uint Html => RegisterFormat("HTML Format");
    public static uint Png => RegisterFormat("PNG");
    public static uint Rtf => RegisterFormat("Rich Text Format");
    public static uint OperationMarker => RegisterFormat("Buffer.ClipboardOperation.v1");
    public static uint PreferredDropEffect => RegisterFormat("Preferred DropEffect");
    public static uint ExcludeFromMonitor => RegisterFormat("ExcludeClipboardContentFromMonitorProcessing");
    public static uint CanIncludeInHistory => RegisterFormat("CanIncludeInClipboardHistory");
    public static uint CanUploadToCloud => RegisterFormat("CanUploadToCloudClipboard");
    /// <summary>
    /// RegisterClipboardFormat returns zero on failure, which is turned into a Win32Exception
    /// carrying the last error.
    /// </summary>
    public static uint RegisterFormat(string name) { uint id = RegisterClipboardFormat(name); if (id == 0) throw new Win32Exception(Marshal.GetLastWin32Error()); return id; }
    public static uint Write(nint owner, IReadOnlyDictionary<uint, byte[]> formats, int attempts = 5, int delayMilliseconds = 10)
    {
        if (owner == 0) throw new ArgumentException("A live owner window is required.", nameof(owner));
        Open(owner, attempts, delayMilliseconds);
        try
        {
            // Emptying the clipboard after opening it with owner makes that window the clipboard
            // owner, which is what ReadExpected and InspectExpected later compare against.
            if (!EmptyClipboard()) throw new Win32Exception(Marshal.GetLastWin32Error());
            foreach (var (formatId, bytes) in formats)
            {
                // An empty array still gets a one-byte zero-filled block, because the allocation
                // size is at least one: a zero-length entry is stored as a single 0 byte.
                nint memory = GlobalAlloc(0x0002 /*GMEM_MOVEABLE*/ | 0x0040 /*GMEM_ZEROINIT*/, (nuint)Math.Max(1, bytes.Length));
                if (memory == 0) throw new OutOfMemoryException();
                bool retain = false;
                try
                {
                    nint destination = GlobalLock(memory); if (destination == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                    try { Marshal.Copy(bytes, 0, destination, bytes.Length); } finally { GlobalUnlock(memory); }
                    // Once SetClipboardData succeeds the system owns the block, so retain stops
                    // the finally from freeing it; any earlier failure frees it, aborts the loop
                    // and leaves the formats already set in place.
                    if (SetClipboardData(formatId, memory) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                    retain = true;
                }
                finally { if (!retain) GlobalFree(memory); }
            }
        }
        finally { CloseClipboard(); }
        // The sequence number is read after CloseClipboard, so it reflects the completed write.
        return SequenceNumber;
    }
    public static NativeClipboardSnapshot ReadExpected(nint readerWindow, nint expectedOwner, uint expectedSequence, IReadOnlySet<uint> allowedFormats, int maxBytes = 16 * 1024 * 1024, int attempts = 5, int delayMilliseconds = 10)
    {
        Open(readerWindow, attempts, delayMilliseconds);
        try
        {
            // The check runs only after opening, so the formats that follow are read while the
            // clipboard is held open by readerWindow.
            if (Owner != expectedOwner || SequenceNumber != expectedSequence) throw new InvalidOperationException("clipboard.source_changed");
            var formats = new List<NativeClipboardFormatData>(); uint id = 0; long total = 0;
            while ((id = EnumClipboardFormats(id)) != 0)
            {
                // Formats outside allowedFormats are neither read nor counted toward the size cap.
                if (!allowedFormats.Contains(id)) continue;
                nint memory = GetClipboardData(id); if (memory == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The cap applies to each block and to the running total: with 16 MiB, two 10 MiB
                // formats pass the first check but 10 + 10 > 16 throws on the second, and nothing
                // is returned.
                nuint size = GlobalSize(memory); if (size > (nuint)maxBytes || total + (long)size > maxBytes) throw new InvalidDataException("clipboard.limit_exceeded");
                total += (long)size; nint source = GlobalLock(memory); if (source == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The cast to int fits because size was already checked against maxBytes, which is
                // an int.
                try { byte[] bytes = new byte[(int)size]; Marshal.Copy(source, bytes, 0, bytes.Length); formats.Add(new NativeClipboardFormatData(id, FormatName(id), bytes)); }
                finally { GlobalUnlock(memory); }
            }
            // A changed sequence number here means the clipboard was rewritten during the read, so
            // the whole snapshot is discarded.
            if (SequenceNumber != expectedSequence) throw new InvalidOperationException("clipboard.sequence_changed");
            return new NativeClipboardSnapshot(expectedSequence, expectedOwner, formats);
        }
        finally { CloseClipboard(); }
    }
    /// <summary>
    /// The first rule that matches gives the reason code, and null means no rule matched; the
    /// exclusion marker rejects by its presence alone, whatever its bytes hold.
    /// </summary>
    public static string? PrivacyRejection(NativeClipboardSnapshot snapshot)
    {
        if (snapshot.Formats.Any(x => x.FormatId == ExcludeFromMonitor)) return "privacy.excluded_from_monitor";
        NativeClipboardFormatData? value = snapshot.Formats.FirstOrDefault(x => x.FormatId == CanIncludeInHistory);
        // The history flag rejects when it has fewer than four bytes or its first four bytes read
        // as a uint are zero; CanUploadToCloud is not consulted.
        if (value is not null && (value.Data.Length < 4 || BitConverter.ToUInt32(value.Data) == 0)) return "privacy.history_forbidden";
        return null;
    }
    public static NativeClipboardMetadata InspectExpected(nint readerWindow, nint expectedOwner, uint expectedSequence, int attempts = 5, int delayMilliseconds = 10)
    {
        Open(readerWindow, attempts, delayMilliseconds);
        try
        {
            if (Owner != expectedOwner || SequenceNumber != expectedSequence) throw new InvalidOperationException("clipboard.source_changed");
            // The last error is reset to zero because EnumClipboardFormats returns zero both at
            // the end of the list and on failure, and only a nonzero error marks failure.
            var formats = new List<uint>(); uint id = 0; Marshal.SetLastPInvokeError(0);
            while ((id = EnumClipboardFormats(id)) != 0) formats.Add(id);
            if (Marshal.GetLastPInvokeError() != 0) throw new Win32Exception(Marshal.GetLastPInvokeError());
            // Returns null if the flag format is absent, false if it has no data or fewer than
            // four bytes, otherwise whether its first 32-bit value is nonzero.
            bool? ReadFlag(uint flag)
            {
                if (!formats.Contains(flag)) return null; nint memory = GetClipboardData(flag);
                if (memory == 0 || GlobalSize(memory) < 4) return false; nint source = GlobalLock(memory);
                if (source == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                try { return Marshal.ReadInt32(source) != 0; } finally { GlobalUnlock(memory); }
            }
            // ReadFlag runs while the clipboard is still open, before the final sequence check.
            var result = new NativeClipboardMetadata(expectedSequence, expectedOwner, formats, formats.Contains(ExcludeFromMonitor), ReadFlag(CanIncludeInHistory), ReadFlag(CanUploadToCloud));
            if (SequenceNumber != expectedSequence) throw new InvalidOperationException("clipboard.sequence_changed");
            return result;
        }
        finally { CloseClipboard(); }
    }
    public static string FormatName(uint format) => format switch { UnicodeText => "CF_UNICODETEXT", Dib => "CF_DIB", DibV5 => "CF_DIBV5", FileDrop => "CF_HDROP", _ => RegisteredName(format) };
    /// <summary>
    /// Falls back to "FORMAT_" plus the id when no name is returned, so format 2 becomes
    /// "FORMAT_2".
    /// </summary>
    private static string RegisteredName(uint format) { var builder = new StringBuilder(256); return GetClipboardFormatName(format, builder, builder.Capacity) > 0 ? builder.ToString() : "FORMAT_" + format; }
    private static void Open(nint owner, int attempts, int delayMilliseconds)
    {
        if (attempts < 1 || delayMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(attempts));
        // The sleep happens only between attempts: 5 attempts at 10 ms wait at most 40 ms in
        // total.
        for (int i = 0; i < attempts; i++) { if (OpenClipboard(owner)) return; if (i + 1 < attempts) Thread.Sleep(delayMilliseconds); }
        // After the last failed attempt, the error from the final OpenClipboard call is reported
        // with the code "clipboard.busy".
        throw new Win32Exception(Marshal.GetLastWin32Error(), "clipboard.busy");
    }
}

/// <summary>
/// Carries a success flag, a clipboard sequence number and an optional reason code string.
/// </summary>
public sealed record CopyResult(bool Success, uint Sequence, string? ReasonCode = null);
