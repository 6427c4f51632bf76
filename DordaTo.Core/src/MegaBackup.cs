using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace DordaTo.Core;

/// <summary>
/// What a GalvoNor Vault backup holds once opened: the accounts, when the
/// backup was taken and which app version wrote it.
/// </summary>
public sealed class BackupContents
{
    public List<VaultAccount> Accounts { get; set; } = new();
    public DateTimeOffset Created { get; set; }
    public string? AppVersion { get; set; }
}

/// <summary>The file opened fine but the password didn't unlock it.</summary>
public sealed class WrongBackupPasswordException : Exception
{
    public WrongBackupPasswordException()
        : base("The password for this backup isn't right.") { }
}

/// <summary>
/// GalvoNor Vault backup files (.megabak). Encrypted with a password of
/// their own, so you can hand one to a USB stick or cloud storage and open
/// it anywhere the password is known.
///
/// Layout:
///
///   "WHVBAK01"                 8 bytes, magic
///   uint32 (LE)                byte length of header JSON
///   {"Format":"GalvoNor Vault backup","Version":1,"Kdf":...,"Salt":...,...}
///   secretbox                  {Accounts, Created, AppVersion} as JSON;
///                              sealed with the outer bytes as associated
///                              data, so tampering is detected like any edit
/// </summary>
public static class MegaBackup
{
    public const string Extension = ".megabak";
    public const int FormatVersion = 1;

    /// <summary>
    /// Refuse to read anything bigger: this is a personal tool and a
    /// millions-of-entries file is a mistaken selection or a hostile one.
    /// </summary>
    public const long MaxFileBytes = 200L << 20;

    private const string FormatName = "GalvoNor Vault backup";
    /// <summary>
    /// 4 KiB cap on the header JSON; Parse rejects larger declared lengths before touching the JSON
    /// reader.
    /// </summary>
    private const int MaxHeaderBytes = 1 << 12;
    /// <summary>
    /// The same eight bytes that LooksLikeBackup and Parse compare against.
    /// </summary>
    private static readonly byte[] Magic = "WHVBAK01"u8.ToArray();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private sealed class Header
    {
        public string Format { get; set; } = "GalvoNor Vault backup";
        public int Version { get; set; } = FormatVersion;
        public string Kdf { get; set; } = "";
        public string Salt { get; set; } = "";
        public DateTimeOffset Created { get; set; }
    }

    // ---------------------------------------------------------------- write

    public static void Write(string path, IEnumerable<VaultAccount> accounts,
        string password, string? appVersion = null, KdfParams? kdf = null)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("A backup password is required.", nameof(password));
        kdf ??= KdfParams.Default;

        // A fresh salt on every Write, so the same password gives a different key per file. Read
        // rejects salts under 16 bytes.
        var salt = VaultCrypto.RandomBytes(16);
        // One timestamp stored twice: in the clear header, so ReadCreated works without a
        // password, and inside the sealed payload.
        var now = DateTimeOffset.UtcNow;

        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(new Header
        {
            Kdf = kdf.Serialize(),
            Salt = Convert.ToBase64String(salt),
            Created = now,
        }, Json);

        // Outer header: a reader needs the KDF and salt in the clear to
        // derive the key that opens the rest.
        var outer = new byte[Magic.Length + 4 + headerBytes.Length];
        Magic.CopyTo(outer, 0);
        // The length is stored as uint32 but read back against a 4096-byte limit.
        BinaryPrimitives.WriteUInt32LittleEndian(outer.AsSpan(Magic.Length), (uint)headerBytes.Length);
        headerBytes.CopyTo(outer, Magic.Length + 4);

        var payload = JsonSerializer.SerializeToUtf8Bytes(new BackupContents
        {
            Created = now,
            AppVersion = appVersion,
            Accounts = accounts.ToList(),
        }, Json);
        // The key is derived from this file's own salt and KDF settings, never from the vault's.
        var key = VaultCrypto.DeriveFromPassword(password, salt, kdf);

        byte[] file;
        try
        {
            // The outer bytes are associated data: changing the magic, length or header JSON makes
            // TryOpen fail when the file is read.
            file = VaultCrypto.Seal(key, payload, outer);
        }
        finally
        {
            // The key and plaintext JSON are wiped even if Seal throws; outer and file are left as
            // they are.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(payload);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The outer header is written in the clear ahead of the sealed bytes; Read splits
                // them at innerStart.
                fs.Write(outer);
                fs.Write(file);
                fs.Flush(flushToDisk: true); // durable before it becomes visible
            }
            // Only a fully flushed file replaces the target, so an existing backup at this path
            // survives a failed write.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Best-effort cleanup; the original exception is rethrown unchanged.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    // ----------------------------------------------------------------- read

    /// <summary>
    /// Cheap check that the magic bytes match: lets callers mention this
    /// format first (for instance in a file picker error) without reading
    /// or decrypting the whole file.
    /// </summary>
    public static bool LooksLikeBackup(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[Magic.Length];
            // Files shorter than 8 bytes return false rather than throwing.
            return fs.ReadAtLeast(head, Magic.Length, throwOnEndOfStream: false) == Magic.Length
                && head.SequenceEqual(Magic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>When the backup was taken, without asking for its password -
    /// lets callers name the outcome ("a newer backup") before deciding
    /// whether to ask for a password at all.</summary>
    public static DateTimeOffset ReadCreated(string path)
    {
        // Only the clear header is parsed, so this cannot detect tampering; the timestamp is
        // checked only once Read opens the file.
        var (header, _) = Parse(ReadFile(path));
        return header.Created;
    }

    public static BackupContents Read(string path, string password) => Read(ReadFile(path), password);

    internal static BackupContents Read(byte[] file, string password)
    {
        var (header, innerStart) = Parse(file);

        KdfParams kdf;
        byte[] salt;
        try
        {
            kdf = KdfParams.Parse(header.Kdf);
            salt = Convert.FromBase64String(header.Salt);
        }
        catch (Exception ex) when (ex is FormatException or VaultFormatException)
        {
            throw new VaultFormatException("This backup is damaged (bad header).");
        }
        // Shorter than the 16 bytes Write uses: the salt was truncated.
        if (salt.Length < 16)
            throw new VaultFormatException("This backup is damaged (bad header).");

        // An empty password is refused as wrong, after the header checks, so a damaged file still
        // reports damage first.
        if (string.IsNullOrEmpty(password)) throw new WrongBackupPasswordException();

        var key = VaultCrypto.DeriveFromPassword(password, salt, kdf);
        byte[] body;
        try
        {
            // Every failure to open is reported as a wrong password; a wrong key and a tampered
            // body can't be told apart here.
            if (!VaultCrypto.TryOpen(key, file.AsSpan(innerStart), file.AsSpan(0, innerStart), out body))
                throw new WrongBackupPasswordException();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        try
        {
            var contents = JsonSerializer.Deserialize<BackupContents>(body.AsSpan(), Json)
                           ?? throw new VaultFormatException("This backup is empty.");
            // Validate runs even on authenticated contents, because another writer or an older
            // version could still put nulls in them.
            contents.Accounts = Validate(contents.Accounts);
            return contents;
        }
        catch (JsonException)
        {
            throw new VaultFormatException("This backup is damaged (unreadable contents).");
        }
        finally
        {
            // The decrypted JSON is wiped on success and on every failure path.
            CryptographicOperations.ZeroMemory(body);
        }
    }

    /// <summary>
    /// Normalize accounts: drop nulls and blank IDs, fill missing
    /// collections, drop duplicate IDs. Backup files come from outside, so
    /// assume nothing.
    /// </summary>
    internal static List<VaultAccount> Validate(List<VaultAccount> accounts)
    {
        var seen = new HashSet<string>();
        var clean = new List<VaultAccount>();
        foreach (var a in accounts ?? new List<VaultAccount>())
        {
            // The first account with a given ID wins; later duplicates are dropped.
            if (a is null || string.IsNullOrWhiteSpace(a.Id) || !seen.Add(a.Id)) continue;
            a.Name ??= "";
            a.Tags ??= new List<string>();
            a.Logins ??= new List<VaultLogin>();
            a.Logins.RemoveAll(l => l is null);
            foreach (var l in a.Logins)
            {
                l.Fields ??= new List<CustomField>();
                l.Fields.RemoveAll(f => f is null);
                l.PasswordHistory ??= new List<PasswordHistoryEntry>();
            }
            clean.Add(a);
        }
        return clean;
    }

    private static byte[] ReadFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Backup file not found.", path);
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (info.Length > MaxFileBytes)
            throw new VaultFormatException("That file is too large to be a GalvoNor Vault backup.");
        return File.ReadAllBytes(path);
    }

    /// <summary>Validate the outer header; these guards keep garbage input
    /// (a zero, huge or out-of-range header length) from reaching the
    /// JSON reader.</summary>
    private static (Header Header, int InnerStart) Parse(byte[] file)
    {
        if (file.Length < Magic.Length + 4 || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new VaultFormatException("This file is not a GalvoNor Vault backup.");

        var headerLen = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(Magic.Length));
        // The cast to long keeps 8 + 4 + headerLen from overflowing for lengths near
        // uint.MaxValue.
        if (headerLen == 0 || headerLen > MaxHeaderBytes
            || Magic.Length + 4 + (long)headerLen > file.Length)
            throw new VaultFormatException("This backup is damaged (bad header).");

        Header? header;
        try
        {
            header = JsonSerializer.Deserialize<Header>(
                file.AsSpan(Magic.Length + 4, (int)headerLen), Json);
        }
        catch (JsonException)
        {
            throw new VaultFormatException("This backup is damaged (bad header).");
        }

        if (header is null || header.Format != FormatName)
            throw new VaultFormatException("This file is not a GalvoNor Vault backup.");
        // Older or equal versions are accepted; only newer ones are refused.
        if (header.Version > FormatVersion)
            throw new VaultFormatException(
                "This backup was made by a newer version of GalvoNor Vault.");

        // The offset where the sealed payload starts, e.g. 8 + 4 + 120 = 132 for a 120-byte
        // header.
        return (header, Magic.Length + 4 + (int)headerLen);
    }
}
