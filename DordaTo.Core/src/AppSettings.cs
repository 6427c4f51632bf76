using System.Text.Json;
using System.Text.Json.Serialization;

namespace DordaTo.Core;

/// <summary>
/// The app's local preferences, kept next to the vault (same folder) as a
/// small plain-JSON file. None of this is secret: theme, auto-lock timing,
/// whether Windows lock triggers a lock, and generator defaults. Missing
/// file or missing keys just mean the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Resolved on every call, so it follows whatever VaultStore.DefaultFolder returns at that
    /// moment.
    /// </summary>
    public static string DefaultPath => Path.Combine(VaultStore.DefaultFolder, "settings.json");

    public AppTheme Theme { get; set; }

    /// <summary>Lock when the window is minimized. On by default: it's the
    /// natural "I'm walking away" gesture, and reopening lands on the
    /// unlock screen.</summary>
    public bool LockOnMinimize { get; set; } = true;

    /// <summary>Lock after this many minutes with no input. 0 = never.</summary>
    public int AutoLockMinutes { get; set; } = 5;

    /// <summary>Lock when Windows locks (Win+L, screen saver with lock).</summary>
    public bool LockOnWindowsLock { get; set; } = true;

    /// <summary>Clear the clipboard this many seconds after Copy (only if it
    /// still holds what we put there). 0 = never.</summary>
    public int ClipboardClearSeconds { get; set; } = 30;

    /// <summary>
    /// Replaced wholesale when the file holds a Generator object; when the key is absent the
    /// defaults from new() stay.
    /// </summary>
    public GeneratorOptions Generator { get; set; } = new();

    /// <summary>Windows 11 only: ask DWM to exclude the window from screen
    /// recording and screenshots. A deterrent against accidental leakage,
    /// NOT a security boundary - it does nothing off Windows 11, and other
    /// software can still capture the screen. Off by default.</summary>
    public bool HideFromScreenCapture { get; set; }

    /// <summary>Save a safety backup copy of the vault after every
    /// modification. On by default: your safety net against mistakes,
    /// encrypted local exports, data loss, etc..</summary>
    public bool SafetyBackups { get; set; } = true;

    /// <summary>How many dated safety backups to keep; the oldest are
    /// pruned as new ones are written. Each copy is as sensitive as the
    /// vault itself.</summary>
    public int SafetyBackupKeep { get; set; } = 10;

    /// <summary>When the vault was last backed up any way (manual export or
    /// safety backup) - drives the "last backed up N days ago" warning. Null
    /// until the first backup.</summary>
    public DateTimeOffset? LastBackupAt { get; set; }

    /// <summary>
    /// Shared by Load and Save so enums round-trip as names; a file with numeric enums still reads,
    /// since the converter accepts numbers by default.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }, // "Dark"/"Light", not numbers
    };

    /// <summary>
    /// Never throws: a missing, unreadable or corrupt file, or the literal JSON null, all yield a
    /// fresh instance with default values.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        try
        {
            var file = path ?? DefaultPath;
            if (File.Exists(file))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Options)
                       ?? new AppSettings();
        }
        catch
        {
            // Corrupt or unreadable: fall back to defaults rather than refusing
            // to start. The next deliberate Save() rewrites it cleanly.
        }
        // Reached when the file doesn't exist, or when reading or deserializing threw.
        return new AppSettings();
    }

    /// <summary>
    /// Atomic like every other file the app writes: temp file + move, so a
    /// crash or power cut can't leave a truncated settings.json behind.
    /// </summary>
    public void Save(string? path = null)
    {
        var file = path ?? DefaultPath;
        // The directory must exist before the temp file is written next to the target.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // The temp file sits in the same folder as the target, so the Move is a rename within one
        // volume.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        File.Move(tmp, file, overwrite: true);
    }
}
