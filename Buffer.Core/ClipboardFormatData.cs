/*
 * Holds one clipboard format's bytes and size; DeepCopy clones the array.
 */
namespace Buffer.Core;

public sealed record ClipboardFormatData(string Format, byte[] Data, int Width = 0, int Height = 0)
{
    public ClipboardFormatData DeepCopy() => this with { Data = Data.ToArray() };
}
