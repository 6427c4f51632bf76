// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), compiled into the core
// only when it is not built on Windows, where that package throws PlatformNotSupportedException.
// Like DPAPI in CurrentUser scope, a blob opens only for the user who sealed it: it is sealed with
// AES-GCM (VaultCrypto.Seal) under a random key of this user's, kept in a file in the local
// application-data folder and made on first use, with the entropy bound as associated data.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "DordaTo", "dpapi-user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        DordaTo.Core.VaultCrypto.Seal(UserKey(), userData, optionalEntropy ?? []);

    /// <exception cref="CryptographicException">Sealed by another user, or changed since.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        DordaTo.Core.VaultCrypto.Open(UserKey(), encryptedData, optionalEntropy ?? []);

    /// <summary>This user's key, made on first use and readable by this user alone.</summary>
    private static byte[] UserKey()
    {
        var path = KeyPath;
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var fs = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
            fs.Write(key);
        return key;
    }
}
