using System.Security.Cryptography;
using Buffer.Core;
namespace Buffer.Windows;
public sealed class DpapiDataProtector : IDataProtector
{
    /// <summary>
    /// DPAPI for the current Windows user: only this user on this machine can unprotect the bytes.
    /// </summary>
    public byte[] Protect(byte[] plaintext)=>ProtectedData.Protect(plaintext,null,DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] ciphertext)=>ProtectedData.Unprotect(ciphertext,null,DataProtectionScope.CurrentUser);
}
