using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DordaTo.Core;

/// <summary>
/// The vault file: a SQLite database holding metadata (salts, wrapped key, format version)
/// and one encrypted blob per account. The vault key is wrapped under whichever protectors
/// are enabled, so changing the password or adding a recovery key never re-encrypts accounts.
/// </summary>
public sealed class VaultStore
{
    public const int FormatVersion = 1;
    private const string FormatName = "DordaTo";
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly string _connectionString;
    private byte[] _key;           // null while locked
    // Mode and HasRecoveryKey are the only unlock options the UI needs to know about
    // without opening another connection. Every code path that changes which protecters
    // the vault carries — creating, Windows-only wrap, master-password wrap, removing the
    // password, regenerating the recovery key — updates them, and Open reads both out of
    // the file directly rather than leaving them at their defaults.

    // Whose vault this is, not the password — see IsSameVault.
    private byte[] _vaultId = [];

    public string Path { get; }

    /// <see cref="KeyMode.Windows"/> unless a master password has been layered on top.
    public KeyMode Mode { get; private set; }

    /// <summary>
    /// Is the vault key held in memory right now? Flips false the moment the user
    /// hits Lock, and back to true once the vault is unlocked again.
    /// </summary>
    public bool IsUnlocked => _key != null;

    public bool HasMasterPassword => Mode == KeyMode.MasterPassword;
    public bool HasRecoveryKey { get; private set; }

    /// <summary>
    /// Where vaults live unless the user picks elsewhere; WHV_DATA_DIR overrides it.
    /// </summary>
    public static string DefaultFolder => Environment.GetEnvironmentVariable("WHV_DATA_DIR")
        is { Length: > 0 } set ? set
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoNor Vault");

    public static string DefaultPath => System.IO.Path.Combine(DefaultFolder, "vault.db");

    private VaultStore(string path)
    {
        Path = path;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            // Rapid open/close of files on a USB stick is how people corrupt databases.
            Pooling = false,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    // ---------------------------------------------------------------- lifecycle

    /// <summary>
    /// Creates a new vault. With a non-empty password it's protected by that password
    /// and a freshly issued recovery key (returned to the caller to display exactly once —
    /// it is not stored anywhere, so losing it means losing accounts); with an empty
    /// password it's protected by the Windows account alone.
    /// </summary>
    public static VaultStore Create(string path, string masterPassword, out string recoveryKey, KdfParams kdf = null)
    {
        if (File.Exists(path)) throw new IOException("A vault already exists at " + path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var vault = new VaultStore(path);
        try
        {
            using var c = vault.Connect();
            using var tx = c.BeginTransaction();
            Exec(c, tx, """
                CREATE TABLE meta (key TEXT PRIMARY KEY, value BLOB NOT NULL);
                CREATE TABLE accounts (id TEXT PRIMARY KEY, blob BLOB NOT NULL);
                """);
            // The id goes into every AAD, so it must be set before any Seal call below; it never
            // changes afterwards, which is why a copy of this vault made by CopyTo still counts as
            // the same vault.
            vault._vaultId = VaultCrypto.RandomBytes(16);
            SetMeta(c, tx, "format", System.Text.Encoding.UTF8.GetBytes(FormatName));
            SetMeta(c, tx, "version", System.Text.Encoding.UTF8.GetBytes(FormatVersion.ToString()));
            SetMeta(c, tx, "vault_id", vault._vaultId);
            vault._key = VaultCrypto.RandomBytes(VaultCrypto.KeySize);
            recoveryKey = string.IsNullOrEmpty(masterPassword)
                ? vault.WriteWindowsWrap(c, tx)
                : vault.WritePasswordWrap(c, tx, masterPassword, kdf ?? KdfParams.Default);
            tx.Commit();
        }
        catch
        {
            // Zeroes the random key generated above so a failed create leaves nothing usable in
            // memory.
            vault.Lock();
            // Release any pooled handle so File.Delete can remove the half-made file.
            SqliteConnection.ClearAllPools();
            try { File.Delete(path); } catch { }
            throw;
        }
        return vault;
    }

    public static VaultStore Open(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Vault file not found.", path);
        var vault = new VaultStore(path);
        using var c = vault.Connect();
        var meta = ReadAllMeta(c);
        if (!meta.TryGetValue("format", out var fmt) || System.Text.Encoding.UTF8.GetString(fmt) != FormatName)
            throw new VaultFormatException("This file is not a GalvoNor Vault.");
        // Older or equal versions are accepted; only a higher number is refused.
        if (!meta.TryGetValue("version", out var v) || !int.TryParse(System.Text.Encoding.UTF8.GetString(v), out var version) || version > FormatVersion)
            throw new VaultFormatException("This vault was made by a newer version of GalvoNor Vault.");
        if (!meta.TryGetValue("vault_id", out var id) || id.Length != 16)
            throw new VaultFormatException("Vault is damaged (no id).");
        vault._vaultId = id;
        var mode = meta.TryGetValue("key_mode", out var m) ? System.Text.Encoding.UTF8.GetString(m) : "";
        vault.Mode = mode switch
        {
            "password" => KeyMode.MasterPassword,
            "dpapi" => KeyMode.Windows,
            _ => throw new VaultFormatException("Vault is damaged (unknown key mode)."),
        };
        // The recovery key counts as present only when its wrap row exists, matching what
        // WriteWindowsWrap deletes.
        vault.HasRecoveryKey = meta.ContainsKey("rk_wrapped");
        return vault;
    }

    // ---------------------------------------------------------------- unlocking

    /// <returns>False on a Windows wrap that just won't open — usually because the vault
    /// was made by a different Windows account on this machine. The caller should offer
    /// the recovery key. A password-wrapped vault never succeeds here: it's locked until
    /// <see cref="TryUnlock"/> or <see cref="TryUnlockWithRecoveryKey"/>.</returns>
    public bool TryUnlockWithWindows()
    {
        if (Mode != KeyMode.Windows) return false;
        using var c = Connect();
        var meta = ReadAllMeta(c);
        try
        {
            // Indexing throws KeyNotFoundException rather than returning false if a Windows-mode
            // file lacks dpapi_key; only CryptographicException is turned into false.
            var key = VaultCrypto.DpapiUnprotect(meta["dpapi_key"]);
            // A vault key is always 32 bytes; any other length means the unwrap produced something
            // that isn't this vault's key.
            if (key.Length != VaultCrypto.KeySize) return false;
            _key = key;
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    public bool TryUnlock(string password)
    {
        if (!TryUnwrapWithPassword(password, out var key)) return false;
        // Zeroes the previous key before replacing it so a second unlock leaves no stale copy in
        // memory.
        if (_key is not null) CryptographicOperations.ZeroMemory(_key);
        _key = key;
        return true;
    }

    public bool VerifyPassword(string password)
    {
        if (!TryUnwrapWithPassword(password, out var key)) return false;
        CryptographicOperations.ZeroMemory(key);
        return true;
    }

    private bool TryUnwrapWithPassword(string password, out byte[] key)
    {
        key = [];
        if (Mode != KeyMode.MasterPassword) return false;
        using var c = Connect();
        var meta = ReadAllMeta(c);
        // The KDF settings are read from the file, not KdfParams.Default, so vaults made with
        // other costs still open.
        var kdf = KdfParams.Parse(System.Text.Encoding.UTF8.GetString(meta["pw_kdf"]));
        var derived = VaultCrypto.DeriveFromPassword(password, meta["pw_salt"], kdf);
        try
        {
            return VaultCrypto.TryOpen(derived, meta["pw_wrapped"], Aad("pw"), out key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    public bool TryUnlockWithRecoveryKey(string recoveryKeyText)
    {
        var entropy = RecoveryKey.TryParse(recoveryKeyText);
        // Mode isn't checked: HasRecoveryKey alone decides, and it is only true while rk_wrapped
        // exists.
        if (entropy is null || !HasRecoveryKey) return false;
        using var c = Connect();
        var meta = ReadAllMeta(c);
        var derived = VaultCrypto.DeriveFromRecoveryKey(entropy, meta["rk_salt"]);
        try
        {
            if (!VaultCrypto.TryOpen(derived, meta["rk_wrapped"], Aad("rk"), out var key)) return false;
            // Unlike TryUnlock, an existing key isn't zeroed first; callers use this on a locked
            // vault.
            _key = key;
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
            CryptographicOperations.ZeroMemory(entropy);
        }
    }

    /// <summary>Zeroes the in-memory key. The database handle is closed on every operation
    /// anyway, so after this the file isn't held open by the app at all.</summary>
    public void Lock()
    {
        if (_key != null) CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }

    // ---------------------------------------------------------------- password changes

    /// <summary>Layers (or re-layers) a master password over the current vault key.
    /// Returns a recovery key — always, since the one already on file may have come from
    /// a different password's wrap and so won't reopen anything once this one supersedes
    /// it; callers should show it the same way they would on <see cref="Create"/>.</summary>
    public string SetMasterPassword(string newPassword, KdfParams kdf = null)
    {
        RequireUnlocked();
        if (string.IsNullOrEmpty(newPassword)) throw new ArgumentException("Password must not be empty.", nameof(newPassword));
        using var c = Connect();
        using var tx = c.BeginTransaction();
        var recovery = WritePasswordWrap(c, tx, newPassword, kdf ?? KdfParams.Default);
        tx.Commit();
        return recovery;
    }

    /// <summary>Clears whatever the current mode is and switches to Windows-wrap — the app
    /// opens without asking, exactly as if <see cref="Create"/> had been called with an
    /// empty password. Anyone with this Windows account sees the accounts.</summary>
    public void RemoveMasterPassword()
    {
        RequireUnlocked();
        using var c = Connect();
        using var tx = c.BeginTransaction();
        WriteWindowsWrap(c, tx);
        tx.Commit();
    }

    /// <summary>Generates a new recovery key for the current vault, invalidating the old one.
    /// Only meaningful with a master password; a Windows-only vault has no recovery key.</summary>
    public string RegenerateRecoveryKey()
    {
        RequireUnlocked();
        if (Mode != KeyMode.MasterPassword) throw new InvalidOperationException("Recovery keys are only used with a master password.");
        using var c = Connect();
        using var tx = c.BeginTransaction();
        var recovery = WriteRecoveryWrap(c, tx);
        tx.Commit();
        return recovery;
    }

    /// <summary>Writes just the Windows-DPAPI wrap. Clears the password/recovery protecters
    /// outright rather than leaving a skeleton-key behind — "remove password" shouldn't
    /// secretly still accept the old one through the old recovery key.</summary>
    private string? WriteWindowsWrap(SqliteConnection c, SqliteTransaction tx)
    {
        SetMeta(c, tx, "dpapi_key", VaultCrypto.DpapiProtect(_key));
        SetMeta(c, tx, "key_mode", "dpapi"u8.ToArray());
        // Deleting the recovery wrap here is what makes HasRecoveryKey false below; leaving
        // rk_wrapped would keep a way in after the password is removed.
        DeleteMeta(c, tx, "pw_salt", "pw_kdf", "pw_wrapped", "rk_salt", "rk_wrapped");
        Mode = KeyMode.Windows;
        HasRecoveryKey = false;
        return null;
    }

    /// <summary>Adds the password wrap under <paramref name="password"/>, then immediately
    /// layers a fresh recovery key over it — a password vault without one would be the
    /// only case where forgetting the password means losing everything with no way back in.
    /// Returns the recovery key so the caller can show it to the user right away, the same
    /// way <see cref="Create"/> does.</summary>
    private string WritePasswordWrap(SqliteConnection c, SqliteTransaction tx, string password, KdfParams kdf)
    {
        var salt = VaultCrypto.RandomBytes(16);
        var derived = VaultCrypto.DeriveFromPassword(password, salt, kdf);
        try
        {
            SetMeta(c, tx, "pw_salt", salt);
            SetMeta(c, tx, "pw_kdf", System.Text.Encoding.UTF8.GetBytes(kdf.Serialize()));
            SetMeta(c, tx, "pw_wrapped", VaultCrypto.Seal(derived, _key, Aad("pw")));
        }
        finally { CryptographicOperations.ZeroMemory(derived); }
        SetMeta(c, tx, "key_mode", "password"u8.ToArray());
        // The Windows wrap must go: with it around, the password would be optional again.
        DeleteMeta(c, tx, "dpapi_key");
        Mode = KeyMode.MasterPassword;
        // The recovery wrap is always replaced, so the recovery key returned by Create or
        // SetMasterPassword is the only one that works afterwards.
        return WriteRecoveryWrap(c, tx);
    }

    /// <summary>Generates a fresh recovery key and seals the current vault key under it.
    /// Returns the display string — the only time it exists in readable form, since nothing
    /// here or in the vault file stores the entropy itself, only what derives from it.</summary>
    private string WriteRecoveryWrap(SqliteConnection c, SqliteTransaction tx)
    {
        var (recovery, entropy) = RecoveryKey.Generate();
        var salt = VaultCrypto.RandomBytes(16);
        var derived = VaultCrypto.DeriveFromRecoveryKey(entropy, salt);
        try
        {
            SetMeta(c, tx, "rk_salt", salt);
            SetMeta(c, tx, "rk_wrapped", VaultCrypto.Seal(derived, _key, Aad("rk")));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
            CryptographicOperations.ZeroMemory(entropy);
        }
        HasRecoveryKey = true;
        return recovery;
    }

    // ---------------------------------------------------------------- accounts

    public List<VaultAccount> LoadAccounts()
    {
        RequireUnlocked();
        var list = new List<VaultAccount>();
        using var c = Connect();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, blob FROM accounts";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetString(0);
            var blob = (byte[])r[1];
            // The AAD includes the row id, so a blob copied into another row, or from another
            // vault, fails to open and throws.
            var plain = VaultCrypto.Open(_key, blob, Aad("acct:" + id));
            try
            {
                var acct = System.Text.Json.JsonSerializer.Deserialize<VaultAccount>(plain, Json)
                           ?? throw new VaultFormatException("Empty account record.");
                // The id comes from the row, not the JSON, because the row id is what the AAD was
                // checked against.
                acct.Id = id;
                list.Add(acct);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        return list;
    }

    /// <summary>Encrypts and upserts one account. The account's details ride along inside
    /// the sealed blob, bound to its id.</summary>
    public void SaveAccount(VaultAccount account)
    {
        RequireUnlocked();
        // Mutates the caller's object, so the timestamp it holds matches what was stored.
        account.Updated = DateTimeOffset.UtcNow;
        var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(account, Json);
        try
        {
            using var c = Connect();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO accounts(id, blob) VALUES($id, $b) ON CONFLICT(id) DO UPDATE SET blob = excluded.blob";
            cmd.Parameters.AddWithValue("$id", account.Id);
            cmd.Parameters.AddWithValue("$b", VaultCrypto.Seal(_key, plain, Aad("acct:" + account.Id)));
            cmd.ExecuteNonQuery();
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void DeleteAccount(string id)
    {
        RequireUnlocked();
        using var c = Connect();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM accounts WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        cmd.Parameters.Clear();
        // VACUUM can't run inside a transaction, which is why it follows the delete as a separate
        // statement.
        cmd.CommandText = "VACUUM"; // so the deleted row's ciphertext isn't left in free pages
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes a set of accounts in one transaction, optionally replacing all existing ones
    /// (CSV import). After a full replace the file is vacuumed so the old ciphertext isn't
    /// left in free pages.
    /// </summary>
    public void WriteAccounts(IEnumerable<VaultAccount> accounts, bool replaceAll)
    {
        RequireUnlocked();
        using (var c = Connect())
        {
            using var tx = c.BeginTransaction();
            // Inside the transaction, so a failed import leaves the previous accounts untouched.
            if (replaceAll) Exec(c, tx, "DELETE FROM accounts");
            foreach (var account in accounts)
            {
                var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(account, Json);
                try
                {
                    using var cmd = c.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO accounts(id, blob) VALUES($id, $b) ON CONFLICT(id) DO UPDATE SET blob = excluded.blob";
                    cmd.Parameters.AddWithValue("$id", account.Id);
                    cmd.Parameters.AddWithValue("$b", VaultCrypto.Seal(_key, plain, Aad("acct:" + account.Id)));
                    cmd.ExecuteNonQuery();
                }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            tx.Commit();
        }
        // Done after the transaction commits and on a fresh connection, for the same reason VACUUM
        // can't share a transaction.
        if (replaceAll)
        {
            using var v = Connect();
            using var cmd = v.CreateCommand();
            cmd.CommandText = "VACUUM";
            cmd.ExecuteNonQuery();
        }
    }

    // ---------------------------------------------------------------- backup & restore

    /// <summary>
    /// Writes the whole vault — both wraps, so its own password and recovery key still work
    /// — to <paramref name="destPath"/> via SQLite's online backup API, through a temporary
    /// file that is moved into place once complete.
    /// </summary>
    public void CopyTo(string destPath)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(destPath))!);
        var temp = destPath + ".tmp";
        try
        {
            using (var source = Connect())
            {
                using var tempConn = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = temp,
                    Pooling = false,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                }.ToString());
                tempConn.Open();
                // The backup API copies a consistent snapshot even while the source connection is
                // in use, unlike a raw file copy.
                source.BackupDatabase(tempConn);
            }
            // The destination only ever holds a complete copy; an interrupted backup leaves at
            // most the .tmp file, which the catch removes.
            File.Move(temp, destPath, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    public bool IsSameVault(VaultStore other) => _vaultId.AsSpan().SequenceEqual(other._vaultId);

    public sealed record ReadResult(ReadStatus Status, List<VaultAccount> Accounts, bool SameVault, KeyMode Mode);
    public enum ReadStatus { Ok, NeedsPassword, WrongPassword, OtherWindowsUser }

    /// <summary>
    /// The whole story of opening some somewhere-else vault file: copies it (so the
    /// original is never touched), works out how it unlocks, reads its accounts with
    /// whatever's available, and throws it away. If <paramref name="current"/> is an
    /// unlocked copy of the same vault, its key is used without asking.
    /// </summary>
    public static ReadResult ReadVaultFile(string path, VaultStore current, string secret)
    {
        // Refuse to read the vault that's open now.
        if (current != null && string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(current.Path), StringComparison.OrdinalIgnoreCase))
            throw new VaultFormatException("That's the vault you have open now.");
        // A random name keeps concurrent reads from colliding; the copy means Open and unlocking
        // never write to the user's file.
        var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "whv-restore-" + Guid.NewGuid().ToString("N") + ".db");
        VaultStore other = null;
        try
        {
            File.Copy(path, temp);
            // Open reads the file's own format, version, id and mode; SQLite errors from a
            // non-database file surface here and become the same message as a wrong format.
            try { other = Open(temp); }
            catch (SqliteException) { throw new VaultFormatException("This file is not a GalvoNor Vault."); }

            // Same vault, not the same password: a copy of the open vault reads with
            // the key already in memory, without asking.
            bool sameVault = current is { IsUnlocked: true } && other.IsSameVault(current);
            if (sameVault)
            {
                // A clone, because the finally below zeroes other's key through Lock; sharing the
                // array would wipe the open vault's key too.
                other._key = (byte[])current._key.Clone();
            }
            else if (other.Mode == KeyMode.Windows)
            {
                if (!other.TryUnlockWithWindows())
                    return new ReadResult(ReadStatus.OtherWindowsUser, [], false, other.Mode);
            }
            else
            {
                if (string.IsNullOrEmpty(secret))
                    return new ReadResult(ReadStatus.NeedsPassword, [], false, other.Mode);
                // The one secret is tried as a password first and then as a recovery key; TryParse
                // rejects text that isn't recovery-key shaped, so a plain password costs one
                // derivation, not two.
                if (!other.TryUnlock(secret) && !other.TryUnlockWithRecoveryKey(secret))
                    return new ReadResult(ReadStatus.WrongPassword, [], false, other.Mode);
            }
            // Errors from a wrong key, a tampered blob or broken JSON all collapse into one
            // "damaged" message, so the caller never learns which record or layer failed.
            try { return new ReadResult(ReadStatus.Ok, MegaBackup.Validate(other.LoadAccounts()), sameVault, other.Mode); }
            catch (Exception ex) when (ex is CryptographicException or System.Text.Json.JsonException or SqliteException)
            {
                throw new VaultFormatException("This vault file is damaged and can't be read.");
            }
        }
        finally
        {
            other?.Lock();
            // Needed even with Pooling off here, because File.Delete fails on Windows while any
            // handle to the temp file is still open.
            SqliteConnection.ClearAllPools(); // release the file before deleting it
            try { File.Delete(temp); } catch { }
        }
    }

    // ---------------------------------------------------------------- internals

    private SqliteConnection Connect()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        // secure_delete overwrites freed content with zeros; DELETE journal mode keeps everything
        // in the one .db file, with no WAL side files left beside it.
        cmd.CommandText = "PRAGMA secure_delete = ON; PRAGMA journal_mode = DELETE;";
        // Should the pragmas fail, the connection is already open: disposing it releases the
        // file's handle, so the file can still be deleted.
        try { cmd.ExecuteNonQuery(); }
        catch { c.Dispose(); throw; }
        return c;
    }

    /// <summary>Additional authenticated data: binds every ciphertext to this vault
    /// and to what it is, so a blob can't be swapped between vaults or roles undetected.</summary>
    private byte[] Aad(string purpose)
    {
        var p = System.Text.Encoding.UTF8.GetBytes(purpose);
        // Example: a 16-byte id plus "pw" gives 18 bytes, the id first then the purpose.
        var aad = new byte[_vaultId.Length + p.Length];
        _vaultId.CopyTo(aad, 0);
        p.CopyTo(aad, _vaultId.Length);
        return aad;
    }

    [MemberNotNull(nameof(_key))]
    private void RequireUnlocked()
    {
        if (_key is null) throw new InvalidOperationException("The vault is locked.");
    }

    private static void Exec(SqliteConnection c, SqliteTransaction tx, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void SetMeta(SqliteConnection c, SqliteTransaction tx, string key, byte[] value)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO meta(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    private static void DeleteMeta(SqliteConnection c, SqliteTransaction tx, params string[] keys)
    {
        foreach (var key in keys)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM meta WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            cmd.ExecuteNonQuery();
        }
    }

    private static Dictionary<string, byte[]> ReadAllMeta(SqliteConnection c)
    {
        var d = new Dictionary<string, byte[]>();
        try
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT key, value FROM meta";
            using var r = cmd.ExecuteReader();
            while (r.Read()) d[r.GetString(0)] = (byte[])r[1];
        }
        catch (SqliteException)
        {
            throw new VaultFormatException("This file is not a GalvoNor Vault.");
        }
        return d;
    }
}
