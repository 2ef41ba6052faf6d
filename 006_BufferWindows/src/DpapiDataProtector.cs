using System.Security.Cryptography;
using Buffer.Core;
namespace Buffer.Windows;
public sealed class DpapiDataProtector : IDataProtector
{
    private readonly LocalProtector _native=new();
    /// <summary>
    /// Both directions go through the one LocalProtector held by this instance.
    /// </summary>
    public byte[] Protect(byte[] plaintext)=>_native.Protect(plaintext);
    public byte[] Unprotect(byte[] ciphertext)=>_native.Unprotect(ciphertext);
}
