/*
 * Exception whose code string serves as both its message and Code.
 */
namespace Buffer.Core;

public sealed class HistoryOperationException : InvalidOperationException
{
    public HistoryOperationException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}
