using DordaTo.Core;

// Environment variables are process-wide, so the tests that set them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordaTo.Core.Tests;

/// <summary>
/// A temp folder that stands in as the app's data folder (WHV_DATA_DIR) and as the user's
/// local application-data folder, where the DPAPI stand-in keeps its key.
/// </summary>
public sealed class TestFolder : IDisposable
{
    public static readonly KdfParams FastKdf = new(1024, 1, 1);

    public string Path { get; } = Directory.CreateTempSubdirectory("dordato-").FullName;
    public string VaultPath => VaultStore.DefaultPath;

    public TestFolder()
    {
        Environment.SetEnvironmentVariable("WHV_DATA_DIR", Path);
        SwitchWindowsUser("user");
    }

    /// <summary>Signs in as another user, as far as the DPAPI stand-in can tell.</summary>
    public void SwitchWindowsUser(string name) =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Path, "home-" + name));

    public VaultStore CreateVault(string password, out string recoveryKey, string? path = null) =>
        VaultStore.Create(path ?? VaultPath, password, out recoveryKey, FastKdf);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WHV_DATA_DIR", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
