/*
 * A WPF view that saves password-protected backups, restores accounts from a backup or another
 * vault file, and manages safety copies. Open_Click checks the chosen file. A backup file goes
 * through OpenMegaBackup; anything else goes through OpenVaultFile, which first reads with no
 * secret and prompts only if needed. Both hand the parsed accounts to BeginRestore, which keeps
 * them in _pending and shows a plan. Restore_Click recomputes that plan, asks for confirmation
 * when accounts would be removed, takes a safety copy, then applies it. Unlock state is checked
 * again after each dialog or await before the session is touched.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DordaTo.App.Services;
using DordaTo.Core;

namespace DordaTo.App.Views;

/// <summary>
/// Backups and restore. A .megabak backup opens with a password and restores
/// with no master password at all — this is how a vault becomes portable to a
/// second PC. A vault or database file opens with its master password or its
/// recovery key. Every restore snapshots the current vault first so a mistake
/// is never a one-way door.
/// </summary>
public partial class BackupView : UserControl
{
    /// <summary>
    /// Reads App.Session on every access rather than keeping a copy.
    /// </summary>
    private static Session S => App.Session;

    private readonly MainWindow _main;
    /// <summary>
    /// Accounts parsed from the chosen source, waiting to be restored. Null means no restore card
    /// is active, and UpdatePlan and Restore_Click then do nothing.
    /// </summary>
    private List<VaultAccount>? _pending;
    /// <summary>
    /// True while the constructor selects the saved keep count, so that Keep_Changed, which fires
    /// on that assignment, doesn't write the same value back to settings.
    /// </summary>
    private bool _loading;

    public BackupView(MainWindow main)
    {
        _main = main;
        _loading = true;
        InitializeComponent();
        PreviewKeyDown += OnPreviewKey;
        // Dropping the parsed accounts when the view leaves the tree means a later Restore_Click
        // finds nothing pending and returns.
        Unloaded += (_, _) => _pending = null;

        AutoSafety.IsChecked = S.Settings.SafetyBackups;
        // Matches the saved keep count against each item's Tag string. If no item matches, the
        // second item is selected; for example, a saved keep of 10 with tags "5", "10" and "20"
        // selects "10".
        KeepBox.SelectedItem = KeepBox.Items.Cast<ComboBoxItem>()
                                    .FirstOrDefault(i => (string?)i.Tag == S.Settings.SafetyBackupKeep.ToString())
                               ?? KeepBox.Items[1];
        _loading = false;

        ShowLastBackup();
        RefreshSafety();
    }

    private void ShowLastBackup()
    {
        // LastBackupAt is null until the first verified save. It is stored in UTC and shown in
        // local time.
        LastBackupText.Text = S.Settings.LastBackupAt is { } t
            ? $"Last backup saved {t.ToLocalTime():d MMM yyyy, HH:mm}"
            : "You haven't saved a backup yet.";
    }

    /// <summary>
    /// Plural(1, "account") gives "1 account"; Plural(0, "account") and Plural(3, "account") add an
    /// s.
    /// </summary>
    private static string Plural(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";

    private static void SetStatus(TextBlock t, string text, bool error = false)
    {
        t.Text = text;
        // A resource reference rather than a fixed brush, so the colour follows the named resource
        // if it changes.
        t.SetResourceReference(TextBlock.ForegroundProperty,
            error ? "DangerTextBrush" : "TextFillColorPrimaryBrush");
        t.Visibility = Visibility.Visible;
    }

    // ---------------------------------------------------------------- saving

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveStatus.Visibility = Visibility.Collapsed;
        var owner = Window.GetWindow(this);

        var prompt = new BackupPasswordDialog { Owner = owner };
        // Stops if the dialog is cancelled or the session is no longer unlocked by the time it
        // closes, so no accounts are read from a locked session.
        if (prompt.ShowDialog() != true || !S.IsUnlocked)
        {
            return;
        }
        var password = prompt.Password;

        var dialog = new SaveFileDialog
        {
            Title = "Save backup",
            FileName = $"GalvoNor Vault backup {DateTime.Now:yyyy-MM-dd}{MegaBackup.Extension}",
            DefaultExt = MegaBackup.Extension,
            Filter = "GalvoNor Vault backup (*.megabak)|*.megabak",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            OverwritePrompt = true
        };
        // The unlock check is repeated because the save dialog is a second modal wait.
        if (dialog.ShowDialog(owner) != true || !S.IsUnlocked)
        {
            return;
        }
        var path = dialog.FileName;

        // A deep copy now, so the worker never shares an account with the live
        // vault while it is being changed elsewhere.
        var accounts = S.Accounts.Select(a => a.Clone()).ToList();
        SaveButton.IsEnabled = false;
        SaveBusy.Visibility = Visibility.Visible;
        try
        {
            // Writes the file, then reads it back with the same password on the worker thread. A
            // bad round trip fails here, or in the count comparison below, before success is
            // reported.
            var count = await Task.Run(() =>
            {
                MegaBackup.Write(path, accounts, password, App.Version);
                return MegaBackup.Read(path, password).Accounts.Count;
            });
            // Converting a count mismatch into an IOException sends it through the same
            // status-message path as real I/O failures.
            if (count != accounts.Count)
            {
                throw new IOException("The saved file didn't read back correctly.");
            }

            // The last-backup time is recorded only after the read-back check passes.
            S.Settings.LastBackupAt = DateTimeOffset.UtcNow;
            S.Settings.Save();
            ShowLastBackup();
            SetStatus(SaveStatus, "Saved and checked: " + Plural(count, "account") + " in " + path);
            _main.ShowToast("Backup saved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or VaultFormatException or WrongBackupPasswordException)
        {
            SetStatus(SaveStatus, "The backup couldn't be saved: " + ex.Message, error: true);
        }
        finally
        {
            SaveButton.IsEnabled = true;
            SaveBusy.Visibility = Visibility.Collapsed;
        }
    }

    // -------------------------------------------------------------- opening

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        RestoreStatus.Visibility = Visibility.Collapsed;
        var dialog = new OpenFileDialog
        {
            Title = "Choose a backup to restore",
            // Matched on content as well as name, so a renamed backup still opens.
            Filter = "GalvoNor Vault backups (*" + MegaBackup.Extension + ";*.db)"
                   + "|*" + MegaBackup.Extension + ";*.db|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        var path = dialog.FileName;

        // The check runs on the chosen path whatever its extension. Anything it rejects is treated
        // as a vault file and merged by default.
        if (MegaBackup.LooksLikeBackup(path))
        {
            OpenMegaBackup(path);
        }
        else
        {
            await OpenVaultFile(path, Path.GetFileName(path), RestoreMode.Merge);
        }
    }

    private void OpenMegaBackup(string path)
    {
        DateTimeOffset created;
        try
        {
            // The creation time is read before prompting so it can be shown next to the password
            // request. An unreadable file stops here without a prompt.
            created = MegaBackup.ReadCreated(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultFormatException)
        {
            SetStatus(RestoreStatus, "This file can't be restored: " + ex.Message, error: true);
            return;
        }

        BackupContents? contents = null;
        // The validator returns null after storing the parsed contents in the captured local, or
        // returns a message for the dialog to show.
        var prompt = new SecretPromptDialog(
            "Open backup",
            "Enter the password this backup was saved with (" + created.ToLocalTime().ToString("d MMM yyyy, HH:mm") + ").",
            "Backup password",
            "Open",
            pw =>
            {
                try
                {
                    contents = MegaBackup.Read(path, pw);
                    return null;
                }
                catch (WrongBackupPasswordException) { return "That password isn't right for this backup."; }
                catch (VaultFormatException ex) { return ex.Message; }
            })
        { Owner = Window.GetWindow(this) };
        // Both a confirmed dialog and a non-null result are required, plus an unlocked session,
        // before anything is shown for restore.
        if (prompt.ShowDialog() != true || contents == null || !S.IsUnlocked)
        {
            return;
        }

        BeginRestore(contents.Accounts, Path.GetFileName(path),
            "Backup saved " + contents.Created.ToLocalTime().ToString("d MMM yyyy, HH:mm")
            + " · " + Plural(contents.Accounts.Count, "account"),
            RestoreMode.Merge);
    }

    private async Task OpenVaultFile(string path, string title, RestoreMode defaultMode)
    {
        // Captured once so that the worker and the password prompt both use the same store
        // instance.
        var store = S.Store;
        if (store == null || !store.IsUnlocked)
        {
            return;
        }

        OpenButton.IsEnabled = false;
        OpenBusy.Visibility = Visibility.Visible;
        // The finally block re-enables the Open button on every exit from the read, including the
        // early return in the catch.
        VaultStore.ReadResult result;
        try
        {
            // The first attempt passes no secret. It either yields accounts directly or reports
            // NeedsPassword or OtherWindowsUser, which are handled below.
            result = await Task.Run(() => VaultStore.ReadVaultFile(path, store, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultFormatException)
        {
            SetStatus(RestoreStatus, "This file can't be restored: " + ex.Message, error: true);
            return;
        }
        finally
        {
            OpenButton.IsEnabled = true;
            OpenBusy.Visibility = Visibility.Collapsed;
        }

        // This status can't be fixed with a secret, so the user is pointed to the backup route
        // instead of being prompted.
        if (result.Status == VaultStore.ReadStatus.OtherWindowsUser)
        {
            SetStatus(RestoreStatus,
                "This vault has no master password, so only the Windows account that created it "
                + "can open it. On that PC, save a .megabak backup from GalvoNor Vault and restore "
                + "that here instead.", error: true);
            return;
        }

        if (result.Status == VaultStore.ReadStatus.NeedsPassword)
        {
            VaultStore.ReadResult? opened = null;
            var prompt = new SecretPromptDialog(
                "Open vault file",
                "This vault file is protected by a master password. Enter that vault's master "
                + "password, or its recovery key.",
                "Master password or recovery key",
                "Open",
                secret =>
                {
                    // This runs on a worker thread each time the dialog's Open button is pressed.
                    // Any status other than Ok is shown as a wrong secret.
                    var r = VaultStore.ReadVaultFile(path, store, secret);
                    if (r.Status == VaultStore.ReadStatus.Ok) { opened = r; return null; }
                    return "That isn't the right master password or recovery key for this vault.";
                })
            { Owner = Window.GetWindow(this) };
            // Leaves if the prompt is cancelled, no secret opened the file, or the session has
            // locked meanwhile.
            if (prompt.ShowDialog() != true || opened == null || !S.IsUnlocked)
            {
                return;
            }
            // From here on, the result opened with the secret stands in for the first,
            // password-less read.
            result = opened;
        }

        // Needed on the path that skipped the prompt, because the worker read was awaited and the
        // session may have changed state during it.
        if (!S.IsUnlocked)
        {
            return;
        }

        // SameVault only chooses the wording of the detail line; the restore itself is the same
        // either way.
        BeginRestore(result.Accounts, title,
            (result.SameVault ? "A copy of this vault" : "Another GalvoNor Vault")
            + " · " + Plural(result.Accounts.Count, "account"),
            defaultMode);
    }

    /// <summary>Shows the what-would-change card for a source whose accounts are already parsed.</summary>
    private void BeginRestore(List<VaultAccount> accounts, string title, string detail, RestoreMode mode)
    {
        // Stored for UpdatePlan and Restore_Click, which read these accounts until a cancel, a
        // successful restore or an unload clears them.
        _pending = accounts;
        SourceTitle.Text = title;
        SourceDetail.Text = detail;
        RestoreStatus.Visibility = Visibility.Collapsed;
        RestorePanel.Visibility = Visibility.Visible;
        (mode == RestoreMode.Replace ? ReplaceMode : MergeMode).IsChecked = true;
        UpdatePlan();
        RestorePanel.BringIntoView();
        RestoreButton.Focus();
    }

    private RestoreMode SelectedMode => ReplaceMode.IsChecked == true ? RestoreMode.Replace : RestoreMode.Merge;

    private void Mode_Changed(object sender, RoutedEventArgs e) => UpdatePlan();

    /// <summary>
    /// Compares the live accounts with the pending ones under the selected mode and lists only
    /// non-zero counts. For example, Added 2 and Updated 1 under Merge read "2 accounts added, 1
    /// account updated to a newer version." Returns the plan so Restore_Click can apply exactly
    /// what it describes.
    /// </summary>
    private RestorePlan? UpdatePlan()
    {
        if (_pending == null)
        {
            return null;
        }
        var plan = RestorePlanner.Plan(S.Accounts, _pending, SelectedMode);

        var parts = new List<string>();
        if (plan.Added > 0)
        {
            parts.Add(Plural(plan.Added, "account") + " added");
        }
        if (plan.Updated > 0)
        {
            parts.Add(Plural(plan.Updated, "account")
                      + (plan.Mode == RestoreMode.Replace
                          ? " replaced by the backup's version"
                          : " updated to a newer version"));
        }
        if (plan.Removed > 0)
        {
            parts.Add(Plural(plan.Removed, "account") + " removed");
        }
        PlanText.Text = parts.Count == 0
            ? "Nothing would change — your vault already matches."
            : string.Join(", ", parts) + ".";
        // With no changes the Restore button is disabled, so an identical source can't trigger a
        // pointless restore or safety copy.
        RestoreButton.IsEnabled = parts.Count > 0;
        return plan;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_pending == null || !S.IsUnlocked)
        {
            return;
        }
        // Recomputed at click time so the plan reflects the vault as it is now, not when the card
        // was first shown.
        var plan = UpdatePlan();
        if (plan == null)
        {
            return;
        }
        var owner = Window.GetWindow(this);

        // Only plans that remove accounts need this extra confirmation, which defaults to No.
        if (plan.Removed > 0)
        {
            var ask = MessageBox.Show(owner,
                Plural(plan.Removed, "account") + " in your vault "
                + (plan.Removed == 1 ? "isn't" : "aren't") + " in this backup and will be removed.\n\n"
                + "A safety copy of your vault is made first, so you can undo this from Safety backups."
                + "\n\nReplace your vault with the backup?",
                "Restore", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (ask != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Returns null on success or an error text. A failed safety copy still lets the user go
        // ahead after a second warning.
        var safety = S.TrySafetyBackup(SafetyReason.BeforeRestore);
        if (safety != null)
        {
            var ask = MessageBox.Show(owner,
                "A safety copy of your vault couldn't be made first:\n" + safety
                + "\n\nRestore anyway? This can't be undone.",
                "Restore", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (ask != MessageBoxResult.Yes)
            {
                return;
            }
        }

        try
        {
            // Failures here refresh the safety list, since the snapshot taken just before may have
            // been written.
            S.ApplyRestore(plan);
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException
                                        or InvalidOperationException)
        {
            SetStatus(RestoreStatus, "The restore failed: " + ex.Message, error: true);
            RefreshSafety();
            return;
        }

        _pending = null;
        RestorePanel.Visibility = Visibility.Collapsed;
        SetStatus(RestoreStatus,
            "Restored. " + PlanText.Text + " A safety copy from just before is listed under Safety backups.");
        RefreshSafety();
        _main.ShowToast("Restore complete");
    }

    private void CancelRestore_Click(object sender, RoutedEventArgs e)
    {
        _pending = null;
        RestorePanel.Visibility = Visibility.Collapsed;
    }

    // --------------------------------------------------- safety backups

    private void RefreshSafety()
    {
        // Each row keeps the backup itself for restore and delete, and its formatted time, When,
        // for dialog text.
        var rows = SafetyBackups.List().Select(b => new SafetyRow(
                b,
                b.Created.ToString("d MMM yyyy, HH:mm:ss"),
                b.ReasonText + " · " + Size(b.Size)))
            .ToList();
        SafetyList.ItemsSource = rows;
        NoSafety.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Below 1 MiB the size shows as whole KiB, never under 1; 300 bytes gives 1 KB and 5000 bytes
    /// gives 4 KB. 2,621,440 bytes gives 2.5 MB.
    /// </summary>
    private static string Size(long bytes) => bytes >= 1_048_576
        ? $"{bytes / 1_048_576.0:0.0} MB"
        : $"{Math.Max(1, bytes / 1024)} KB";

    private void AutoSafety_Click(object sender, RoutedEventArgs e)
    {
        S.Settings.SafetyBackups = AutoSafety.IsChecked == true;
        S.Settings.Save();
    }

    private void Keep_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the constructor's own selection and any item whose Tag isn't an integer.
        if (_loading || KeepBox.SelectedItem is not ComboBoxItem { Tag: string tag }
            || !int.TryParse(tag, out var keep))
        {
            return;
        }
        S.Settings.SafetyBackupKeep = keep;
        S.Settings.Save();
    }

    private void SafetyNow_Click(object sender, RoutedEventArgs e)
    {
        if (!S.IsUnlocked)
        {
            return;
        }
        // Same null-or-error convention as the pre-restore snapshot. The list is refreshed whether
        // or not it worked.
        var error = S.TrySafetyBackup(SafetyReason.Manual);
        if (error != null)
        {
            MessageBox.Show(Window.GetWindow(this), "The safety copy couldn't be made:\n" + error,
                "Safety backups", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else
        {
            _main.ShowToast("Safety copy made");
        }
        RefreshSafety();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first lets Explorer open it even before any copy exists. The path is
        // quoted so spaces survive.
        Directory.CreateDirectory(SafetyBackups.Folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", "\"" + SafetyBackups.Folder + "\"") { UseShellExecute = true });
    }

    private async void SafetyRestore_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the SafetyRow of the list item it sits in.
        if (sender is not FrameworkElement { DataContext: SafetyRow row })
        {
            return;
        }
        // Restoring a safety copy goes through the same restore path as any other
        // backup, and that path snapshots first too.
        await OpenVaultFile(row.Backup.Path, "Safety copy from " + row.When, RestoreMode.Replace);
    }

    private void SafetyDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SafetyRow row })
        {
            return;
        }
        var ask = MessageBox.Show(Window.GetWindow(this),
            "Delete the safety copy from " + row.When + "?\n\nIt won't go to the Recycle Bin.",
            "Safety backups", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (ask != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // A delete failure is reported, and the list is refreshed either way so it matches
            // what is on disk.
            SafetyBackups.Delete(row.Backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this), "Couldn't delete it: " + ex.Message,
                "Safety backups", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        RefreshSafety();
    }

    // ------------------------------------------------------------------

    private void OnPreviewKey(object sender, KeyEventArgs e)
    {
        // Escape goes back to the vault, except when focus is on a combo box item or an open
        // drop-down, where Escape should just close the list.
        if (e.Key == Key.Escape && Keyboard.FocusedElement is not ComboBoxItem
            && !((Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen ?? false))
        {
            e.Handled = true;
            _main.ShowVault();
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _main.ShowVault();
}
