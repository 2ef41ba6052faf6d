using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Buffer.Core;

namespace Buffer.Windows;

public sealed partial class ClipboardService
{
    /// <summary>
    /// Reads one clipboard change on the host thread and raises PayloadCaptured, or reports why it
    /// was skipped. Work that is cancelled, or queued under an older policy, is dropped quietly.
    /// </summary>
    private async Task Capture(uint sequence, int policyVersion, CancellationToken token)
    {
        try
        {
            if (token.IsCancellationRequested || policyVersion != Volatile.Read(in _policyVersion)) return;
            if (_hooks is not null) await _hooks.ReachAsync("capture.before_read", token);
            if (token.IsCancellationRequested || policyVersion != Volatile.Read(in _policyVersion)) return;
            var listener = _listener!;
            var settings = _settings();
            if (sequence == _ownSequence) { Skip("capture.own_write"); return; }
            if (settings.Paused) { Skip("capture.paused"); return; }
            if (_hooks?.CaptureBusy == true) { Skip("capture.busy"); return; }
            var owner = ClipboardNative.Owner;
            var metadata = ClipboardNative.InspectExpected(listener.Handle, owner, sequence, _limits.CaptureAttempts, _limits.CaptureDelayMilliseconds);
            if (metadata.ExcludedFromMonitor) { Skip("privacy.excluded_from_monitor"); return; }
            if (metadata.IncludeInHistory == false) { Skip("privacy.history_forbidden"); return; }
            var (name, path) = ReadSource(owner);
            // The fixture is checked against the real source; only then may the test flag mask it.
            if (_hooks?.AllowedSourceExecutable is { } allowed && !string.Equals(path, allowed, StringComparison.OrdinalIgnoreCase))
            { Skip("capture.test_source_not_allowed"); return; }
            if (_hooks?.UnknownSource == true) (name, path) = (null, null);
            if (name is not null && settings.ExcludedExecutables.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase) || string.Equals(x, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
            { Skip("capture.excluded"); return; }
            if (name is null && settings.RejectUnknownSource) { Skip("capture.unknown_source"); return; }
            uint html = ClipboardNative.Html, rtf = ClipboardNative.Rtf, png = ClipboardNative.Png, marker = ClipboardNative.OperationMarker;
            // The privacy flags were read above for this same sequence, which ReadExpected checks
            // again, so they are not read twice. One image format is read, PNG where listed, else
            // CF_DIB, so that a large bitmap and the copies Windows makes of it are not summed.
            var image = metadata.Formats.Contains(png) ? png : ClipboardNative.Dib;
            var allowedFormats = new HashSet<uint> { ClipboardNative.UnicodeText, html, rtf, image, ClipboardNative.FileDrop, marker };
            var snapshot = ClipboardNative.ReadExpected(listener.Handle, owner, sequence, allowedFormats, (int)Math.Min(_limits.MaxObjectBytes, int.MaxValue), _limits.CaptureAttempts, _limits.CaptureDelayMilliseconds);
            byte[]? Read(uint format) => snapshot.Formats.FirstOrDefault(x => x.FormatId == format)?.Data;
            if (Read(marker) is { } operation && Encoding.ASCII.GetString(TrimTrailingZeros(operation)) == _ownOperation.ToString("N")) { Skip("capture.own_write"); return; }
            var representations = new List<ClipboardFormatData>();
            if (Read(ClipboardNative.UnicodeText) is { } unicode)
            {
                // The block is rounded up past its terminator, so it is cut at the first NUL
                // character before the strict decoder sees the bytes after it.
                var units = MemoryMarshal.Cast<byte, char>(unicode.AsSpan(0, unicode.Length & ~1));
                var end = units.IndexOf('\0');
                representations.Add(new(PayloadFormats.Text, StrictUtf8.GetBytes(StrictUnicode.GetString(unicode, 0, (end < 0 ? units.Length : end) * 2))));
            }
            if (Read(html) is { } htmlBytes) representations.Add(new(PayloadFormats.Html, ClipboardTextTransport.Html(htmlBytes)));
            if (Read(rtf) is { } rtfBytes) representations.Add(new(PayloadFormats.Rtf, StrictUtf8.GetBytes(Encoding.Latin1.GetString(ClipboardTextTransport.Rtf(rtfBytes)))));
            if (Read(png) is { } pngBytes)
            {
                if (pngBytes.Length < 24) throw new InvalidDataException("capture.read_failed");
                representations.Add(new(PayloadFormats.Png, PngWithoutPadding(pngBytes), BinaryPrimitives.ReadInt32BigEndian(pngBytes.AsSpan(16, 4)), BinaryPrimitives.ReadInt32BigEndian(pngBytes.AsSpan(20, 4))));
            }
            else if (Read(ClipboardNative.Dib) is { } dib) representations.Add(ClipboardImageCodec.ToPng(dib, _limits));
            if (Read(ClipboardNative.FileDrop) is { } drop) representations.Add(new(PayloadFormats.Files, JsonSerializer.SerializeToUtf8Bytes(ReadPaths(drop))));
            if (representations.Count == 0) { Skip("capture.unsupported"); return; }
            var payload = new ClipboardPayload { Representations = representations, Source = name, SourceExecutable = path };
            try { ContentPolicy.Validate(payload, _limits); }
            catch (InvalidDataException exception) { Skip(exception.Message == ContentPolicy.Codes.ObjectLimit ? "capture.limit_exceeded" : "capture.unsupported"); return; }
            if (token.IsCancellationRequested) return;
            PayloadCaptured?.Invoke(payload);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or Win32Exception or ArgumentException or IOException or NotSupportedException or OverflowException)
        {
            Skip(exception.Message switch
            {
                "clipboard.busy" => "capture.busy",
                "clipboard.source_changed" => "capture.source_changed",
                "clipboard.sequence_changed" => "capture.sequence_changed",
                "clipboard.limit_exceeded" or "capture.limit_exceeded" => "capture.limit_exceeded",
                _ => "capture.read_failed"
            });
        }
    }

    /// <summary>
    /// Clipboard memory is rounded up to its allocation size, so the PNG is cut after the end of
    /// its IEND chunk; a stream without one is left for validation to refuse.
    /// </summary>
    private static byte[] PngWithoutPadding(byte[] png)
    {
        for (long offset = 8; offset + 12 <= png.Length; offset += 12L + BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan((int)offset, 4)))
            if (png.AsSpan((int)offset + 4, 4).SequenceEqual("IEND"u8)) return png[..(int)(offset + 12)];
        return png;
    }
}
