/*
 * Encrypts and decrypts byte payloads with AES-GCM under a 32-byte key. The key is loaded from
 * key.dpapi in the profile folder, or created there, and is wrapped by the supplied user
 * protector. The constructor must succeed before Protect or Unprotect can run, and both refuse to
 * work once Dispose has zeroed the key.
 */
using System.IO;
using System.Security.Cryptography;

namespace Buffer.Storage;

/// <summary>AES-GCM payload protection with a profile key stored under the user protector.</summary>
public sealed class LibraryCryptography : Buffer.Core.IDataProtector, IDisposable
{
    /// <summary>
    /// Raw 32-byte AES key, zeroed by Dispose and also zeroed when the constructor fails after
    /// obtaining it.
    /// </summary>
    private readonly byte[] _key;
    private bool _disposed;

    private static ReadOnlySpan<byte> Magic => "BFA1"u8;
    private static ReadOnlySpan<byte> AssociatedData => "Buffer.Library.Payload.v1"u8;

    public LibraryCryptography(string profileRoot, Buffer.Core.IDataProtector userProtector)
    {
        Directory.CreateDirectory(profileRoot);
        var keyPath = Path.Combine(profileRoot, "key.dpapi");
        if (File.Exists(keyPath))
        {
            // Rejects a key file over 64 KiB before reading it, so it is never passed to the user
            // protector.
            if (new FileInfo(keyPath).Length > 64 * 1024) throw new InvalidDataException("protection.key_invalid");
            _key = userProtector.Unprotect(File.ReadAllBytes(keyPath));
            if (_key.Length != 32) { CryptographicOperations.ZeroMemory(_key); throw new InvalidDataException("protection.key_invalid"); }
            return;
        }

        // A database file or initialization marker without a key file means payloads already exist
        // under a key that is gone, so a fresh key is refused rather than silently replacing it.
        if (File.Exists(Path.Combine(profileRoot, "library.sqlite3")) || File.Exists(Path.Combine(profileRoot, "library.initialized"))) throw new InvalidDataException("protection.key_missing");
        _key = RandomNumberGenerator.GetBytes(32);
        var protectedKey = userProtector.Protect(_key);
        // The wrapped key goes to a uniquely named sibling first and is moved into place without
        // overwrite, so a concurrent creator makes the move fail and no partially written
        // key.dpapi is left.
        var pending = keyPath + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var temp = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                temp.Write(protectedKey);
                temp.Flush(flushToDisk: true);
            }
            File.Move(pending, keyPath, overwrite: false);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(_key);
            throw;
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    public byte[] Protect(byte[] plaintext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Envelope layout is bytes 0-3 magic, 4-15 random nonce, 16-31 tag, then ciphertext of the
        // plaintext's length; a 10-byte input gives a 42-byte envelope.
        var output = new byte[32 + plaintext.Length];
        Magic.CopyTo(output);
        RandomNumberGenerator.Fill(output.AsSpan(4, 12));
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(output.AsSpan(4, 12), plaintext, output.AsSpan(32), output.AsSpan(16, 16), AssociatedData);
        return output;
    }

    public byte[] Unprotect(byte[] ciphertext)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Input shorter than the 32-byte header or with another magic fails before decryption; a
        // wrong key, tag or associated data makes Decrypt throw, and the partial output is
        // cleared.
        if (ciphertext.Length < 32 || !ciphertext.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("protection.envelope_invalid");
        var output = new byte[ciphertext.Length - 32];
        using var aes = new AesGcm(_key, 16);
        try { aes.Decrypt(ciphertext.AsSpan(4, 12), ciphertext.AsSpan(32), ciphertext.AsSpan(16, 16), output, AssociatedData); return output; }
        catch { CryptographicOperations.ZeroMemory(output); throw; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        CryptographicOperations.ZeroMemory(_key);
        _disposed = true;
    }
}
