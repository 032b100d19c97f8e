#if !WINDOWS
// Stand-in for Windows' user data protection (DPAPI, System.Security.Cryptography.ProtectedData with
// DataProtectionScope.CurrentUser), which .NET has only on Windows. It protects for real: AES-GCM
// under a random key of this user's, kept in a file only this user may read, as DPAPI keeps its
// master keys in the user's profile. Another user, or a copy of the data elsewhere, cannot read it.
using System.Security.Cryptography;

namespace ValdaLia;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    const int NonceBytes = 12, TagBytes = 16;
    static readonly object Gate = new();
    static byte[]? _key;

    // nonce || tag || ciphertext; the entropy, as with DPAPI, must be given again to unprotect.
    public static byte[] Protect(byte[] data, byte[]? entropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceBytes + TagBytes + data.Length];
        var nonce = sealedData.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Encrypt(nonce, data, sealedData.AsSpan(NonceBytes + TagBytes), sealedData.AsSpan(NonceBytes, TagBytes), entropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? entropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(Key(), TagBytes);
        // Throws CryptographicException for data changed, or protected with another key.
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), plain, entropy);
        return plain;
    }

    static byte[] Key()
    {
        lock (Gate)
        {
            if (_key != null) return _key;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (home.Length == 0) throw new CryptographicException("This user has no home folder to keep the protection key in.");
            string dir = Path.Combine(home, "Melvofen"), file = Path.Combine(dir, "protect.key");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                // Written whole beside it, created owner-only (no moment when others may read it),
                // then moved in without replacing: of two first uses at once, one key wins and
                // both read it.
                string tmp = file + "." + Environment.ProcessId + ".tmp";
                using (var f = new FileStream(tmp, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    f.Write(RandomNumberGenerator.GetBytes(32));
                try { File.Move(tmp, file, overwrite: false); }
                catch (IOException) when (File.Exists(file)) { File.Delete(tmp); }
            }
            byte[] key = File.ReadAllBytes(file);
            if (key.Length != 32) throw new CryptographicException($"The protection key {file} is damaged.");
            return _key = key;
        }
    }
}
#endif
