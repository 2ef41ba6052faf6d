using System.Security.Cryptography;

namespace Buffer.Windows;

/// <summary>
/// DPAPI for the current Windows user: only this user on this machine can unprotect the bytes.
/// </summary>
public sealed class LocalProtector
{
    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] ciphertext) => ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.CurrentUser);
}
