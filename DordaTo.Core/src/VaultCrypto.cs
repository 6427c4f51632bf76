using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace DordaTo.Core;

/// <summary>Parameters for the Argon2id password key derivation.</summary>
/// <param name="MemoryKiB">Memory cost in KiB (65 536 = 64 MiB).</param>
/// <param name="Iterations">Time cost — the number of passes.</param>
/// <param name="Parallelism">Degree of parallelism (lanes).</param>
public sealed record KdfParams(int MemoryKiB, int Iterations, int Parallelism)
{
    /// <summary>Default parameters for new vaults.</summary>
    public static readonly KdfParams Default = new(65536, 3, 4);

    /// <summary>Serializes to the vault's "argon2id;m=…;t=…;p=…" text format.</summary>
    public string Serialize() => $"argon2id;m={MemoryKiB};t={Iterations};p={Parallelism}";

    /// <summary>
    /// Parses and bounds-checks parameters read from a file, which an attacker could tamper with to
    /// exhaust memory, so they are rejected before key derivation runs.
    /// </summary>
    /// <exception cref="VaultFormatException">The value is malformed or out of range.</exception>
    public static KdfParams Parse(string s)
    {
        int Get(string p, string name)
        {
            // Zero and negative values are rejected here. Text such as "m=+5" still parses through
            // int.TryParse.
            if (!p.StartsWith(name + "=") || !int.TryParse(p[(name.Length + 1)..], out var v) || v <= 0)
                throw new VaultFormatException("Bad key-derivation settings.");
            return v;
        }
        var parts = s.Split(';');
        // Exactly four parts in a fixed order: argon2id, then m, t and p.
        if (parts.Length != 4 || parts[0] != "argon2id")
            throw new VaultFormatException("Unknown key-derivation settings.");
        var p = new KdfParams(Get(parts[1], "m"), Get(parts[2], "t"), Get(parts[3], "p"));
        // The upper caps bound memory and time. Argon2 needs at least 8 KiB per lane, e.g. p=4
        // needs m of at least 32.
        if (p.MemoryKiB > 1048576 || p.Iterations > 20 || p.Parallelism > 16 || p.MemoryKiB < 8 * p.Parallelism)
            throw new VaultFormatException("Key-derivation settings out of range.");
        return p;
    }
}

/// <summary>Thrown when a vault file is malformed or fails an integrity check.</summary>
public class VaultFormatException : Exception
{
    public VaultFormatException(string message) : base(message) { }
}

/// <summary>
/// The cryptographic core: AES-256-GCM for sealing and opening, Argon2id for deriving a key from
/// a password, and HKDF-SHA256 for deriving from the 160-bit recovery key (already uniform random,
/// so a slow KDF is unnecessary).
/// </summary>
public static class VaultCrypto
{
    /// <summary>
    /// 32 bytes selects AES-256 and is also the output length of both key derivations.
    /// </summary>
    public const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Cryptographically secure random bytes.</summary>
    public static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

    /// <summary>
    /// Encrypts with AES-256-GCM. A fresh 96-bit random nonce is generated per seal — never reused
    /// with the same key. The authentication tag covers the additional data too, so it is bound to
    /// header metadata such as the key-derivation parameters.
    /// </summary>
    /// <returns>nonce ‖ ciphertext ‖ tag.</returns>
    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
    {
        var blob = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        // The nonce is random for every seal. It is written at the front of the blob so Open can
        // read it back.
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(key, TagSize);
        // The ciphertext is the same length as the plaintext, so the blob is always 28 bytes
        // longer than the input.
        gcm.Encrypt(nonce, plaintext, blob.AsSpan(NonceSize, plaintext.Length), blob.AsSpan(NonceSize + plaintext.Length, TagSize), aad);
        return blob;
    }

    /// <summary>Decrypts and authenticates a blob from <see cref="Seal"/>.</summary>
    /// <exception cref="CryptographicException">The key is wrong or the data/AAD was tampered with.</exception>
    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> blob, ReadOnlySpan<byte> aad)
    {
        // The shortest valid blob is 28 bytes, which holds an empty plaintext. Anything shorter
        // cannot hold a nonce and a tag.
        if (blob.Length < NonceSize + TagSize) throw new CryptographicException("Encrypted data is too short.");
        var clen = blob.Length - NonceSize - TagSize;
        var plain = new byte[clen];
        using var gcm = new AesGcm(key, TagSize);
        // Decryption throws CryptographicException if the key, the data or the aad differ from
        // what was sealed.
        gcm.Decrypt(blob[..NonceSize], blob.Slice(NonceSize, clen), blob.Slice(NonceSize + clen, TagSize), plain, aad);
        return plain;
    }

    /// <summary>Whether the blob decrypts and authenticates with this key.</summary>
    public static bool TryOpen(ReadOnlySpan<byte> key, ReadOnlySpan<byte> blob, ReadOnlySpan<byte> aad, out byte[] plain)
    {
        try { plain = Open(key, blob, aad); return true; }
        catch (CryptographicException) { plain = Array.Empty<byte>(); return false; }
    }

    /// <summary>Derives a 256-bit key from a password with Argon2id.</summary>
    public static byte[] DeriveFromPassword(string password, byte[] salt, KdfParams p)
    {
        // Composed form C makes visually identical passwords typed in different decomposed forms
        // yield the same bytes and the same key.
        var pwdBytes = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormC));
        try
        {
            using var argon = new Argon2id(pwdBytes)
            {
                Salt = salt,
                MemorySize = p.MemoryKiB,
                Iterations = p.Iterations,
                DegreeOfParallelism = p.Parallelism,
            };
            return argon.GetBytes(KeySize);
        }
        finally
        {
            // The UTF-8 copy of the password is wiped even if derivation throws. The original
            // string cannot be wiped.
            CryptographicOperations.ZeroMemory(pwdBytes);
        }
    }

    /// <summary>
    /// This info string separates this derivation from any other use of the same key material.
    /// Changing it changes every recovery-derived key.
    /// </summary>
    private static readonly byte[] HkdfInfo = Encoding.ASCII.GetBytes("DordaTo recovery key v1");

    /// <summary>Derives the 256-bit key from the recovery key's raw bytes using HKDF-SHA256.</summary>
    public static byte[] DeriveFromRecoveryKey(byte[] recoveryKeyBytes, byte[] salt) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, recoveryKeyBytes, KeySize, salt, HkdfInfo);

    // Fixed entropy for the "Remember on this device" DPAPI blobs. It adds no secrecy (DPAPI
    // protects the secret); it simply ties the blobs to this app.
    private static readonly byte[] DpapiEntropy = Encoding.ASCII.GetBytes("DordaTo DPAPI v1");

    /// <summary>Encrypts bytes with the current user's Windows account via DPAPI (CurrentUser scope).</summary>
    public static byte[] DpapiProtect(byte[] data) => ProtectedData.Protect(data, DpapiEntropy, DataProtectionScope.CurrentUser);

    /// <summary>Decrypts a DPAPI blob created by <see cref="DpapiProtect"/>.</summary>
    public static byte[] DpapiUnprotect(byte[] data) => ProtectedData.Unprotect(data, DpapiEntropy, DataProtectionScope.CurrentUser);
}
