/*
 * Shows the settings page and writes each change straight into App.Session.Settings, saving it at
 * once. The constructor fills the controls from the saved settings while _loading is true, so the
 * change handlers ignore those initial events. The master-password buttons open a PasswordDialog,
 * then act only if it returned true and the session is still unlocked. After any change to the
 * password state, RefreshPasswordSection redraws the section.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DordaTo.App.Services;
using DordaTo.Core;

namespace DordaTo.App.Views
{
    public partial class SettingsView : UserControl
    {
        private readonly MainWindow _main;
        /// <summary>
        /// Selection and checked events fire while the constructor sets the initial values. This
        /// flag keeps those events from saving the same values back.
        /// </summary>
        private bool _loading = true;
        private static Session S => App.Session;

        public SettingsView(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            Select(ThemeBox, S.Settings.Theme.ToString());
            // If the saved value has no matching item, the fallback is used. For example,
            // AutoLockMinutes 7 with no item tagged "7" selects the item tagged "5".
            Select(AutoLockBox, S.Settings.AutoLockMinutes.ToString(), "5");
            Select(ClipboardBox, S.Settings.ClipboardClearSeconds.ToString(), "30");
            LockOnMinimize.IsChecked = S.Settings.LockOnMinimize;
            LockOnWindows.IsChecked = S.Settings.LockOnWindowsLock;
            HideCapture.IsChecked = S.Settings.HideFromScreenCapture;
            VersionText.Text = "GalvoNor Vault " + App.Version;
            PathText.Text = S.Store?.Path ?? VaultStore.DefaultPath;
            RefreshPasswordSection();
            // Escape jumps back to the vault, except while one of the comboboxes is open and Escape closes its list.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && !AnyDropDownOpen())
                {
                    e.Handled = true;
                    _main.ShowVault();
                }
            };
            _loading = false;
        }

        private bool AnyDropDownOpen() =>
            ThemeBox.IsDropDownOpen || AutoLockBox.IsDropDownOpen || ClipboardBox.IsDropDownOpen;

        /// <summary>
        /// Selects the first item whose Tag string equals tag. If none matches, it selects the
        /// first item whose Tag equals the fallback.
        /// </summary>
        private static void Select(ComboBox box, string tag, string? fallback = null)
        {
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag)
                               ?? box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == fallback);
        }

        private static string? TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string;

        /// <summary>
        /// Rebuilds the whole section from one flag, and a null Store counts as having no master
        /// password. The lock options are disabled without a password, because such a vault can't
        /// be locked.
        /// </summary>
        private void RefreshPasswordSection()
        {
            bool has = S.Store?.HasMasterPassword ?? false;
            PwIcon.Text = has ? "\uE72E" : "\uE785";
            PwIcon.SetResourceReference(TextBlock.ForegroundProperty, has ? "BrandGoldTextBrush" : "DangerTextBrush");
            PwStatus.Text = has ? "Your vault is protected by a master password"
                                : "No master password";
            PwExplain.Text = has
                ? "You need it to unlock the vault. If you forget it, use your recovery key on the unlock screen."
                : "Your vault is encrypted, but it opens automatically for anyone signed in to Windows as you and can't be locked. Adding a master password is strongly recommended.";
            SetPwButton.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            ChangePwButton.Visibility = NewRkButton.Visibility = RemovePwButton.Visibility =
                has ? Visibility.Visible : Visibility.Collapsed;
            LockOptions.IsEnabled = has;
            LockNeedsPw.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Theme_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing during loading or when the selected tag is not an AppTheme name.
            // Otherwise it saves the theme and applies it at once.
            if (_loading || !Enum.TryParse(TagOf(ThemeBox), out AppTheme theme)) return;
            S.Settings.Theme = theme;
            S.Settings.Save();
            BrandTheme.SetTheme(Application.Current!, theme);
        }

        /// <summary>
        /// This one handler serves every checkbox and both option comboboxes. It rewrites all the
        /// options from the current control state, not only the one that changed.
        /// </summary>
        private void Option_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            S.Settings.LockOnMinimize = LockOnMinimize.IsChecked == true;
            S.Settings.LockOnWindowsLock = LockOnWindows.IsChecked == true;
            // A tag that doesn't parse as an integer leaves the previous value unchanged.
            if (int.TryParse(TagOf(AutoLockBox), out int minutes)) S.Settings.AutoLockMinutes = minutes;
            if (int.TryParse(TagOf(ClipboardBox), out int seconds)) S.Settings.ClipboardClearSeconds = seconds;
            S.Settings.HideFromScreenCapture = HideCapture.IsChecked == true;
            S.Settings.Save();
            // Called after saving, so the main window picks up a changed HideFromScreenCapture
            // value.
            _main.ApplyCaptureSetting();
        }

        private void SetPw_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PasswordDialog(PasswordDialog.Mode.Set)
            {
                Owner = _main,
                Title = "Set master password",
                OkText = "Set password",
                Intro = "Choose a master password. You'll need it every time you unlock GalvoNor Vault.",
            };
            // The recovery key is shown only if the dialog succeeded, produced a key, and the
            // session is still unlocked. ShowSettings is passed as the step to run once the key
            // has been shown.
            if (dlg.ShowDialog() == true && dlg.NewRecoveryKey is { } rk && S.IsUnlocked)
                _main.ShowRecoveryKey(rk, _main.ShowSettings);
        }

        private void ChangePw_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PasswordDialog(PasswordDialog.Mode.Change)
            {
                Owner = _main,
                Title = "Change master password",
                OkText = "Change password",
                Intro = "You'll also get a new recovery key; the old one stops working.",
            };
            if (dlg.ShowDialog() == true && dlg.NewRecoveryKey is { } rk && S.IsUnlocked)
                _main.ShowRecoveryKey(rk, _main.ShowSettings);
        }

        private void NewRk_Click(object sender, RoutedEventArgs e)
        {
            var confirm = new PasswordDialog(PasswordDialog.Mode.Confirm)
            {
                Owner = _main,
                Title = "Create new recovery key",
                OkText = "Continue",
                Intro = "Enter your master password to create a new recovery key. Your old recovery key will stop working.",
            };
            // The dialog only confirms the password. The new key is produced here by the store.
            if (confirm.ShowDialog() != true || !S.IsUnlocked) return;
            string rk = S.Store!.RegenerateRecoveryKey();
            _main.ShowRecoveryKey(rk, _main.ShowSettings);
        }

        private void RemovePw_Click(object sender, RoutedEventArgs e)
        {
            var check = new PasswordDialog(PasswordDialog.Mode.Confirm)
            {
                Owner = _main,
                Title = "Remove master password",
                OkText = "Remove password",
                Intro = "Without a master password your vault opens automatically for anyone signed in to Windows as you, and it can't be locked. Enter your master password to confirm.",
            };
            if (check.ShowDialog() != true || !S.IsUnlocked) return;
            // The section is refreshed right after removal, so the Set button reappears and the
            // lock options become disabled.
            S.Store!.RemoveMasterPassword();
            RefreshPasswordSection();
            _main.ShowToast("Master password removed");
        }

        private void Backup_Click(object sender, RoutedEventArgs e) => _main.ShowBackup();

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Opens the folder that holds the shown vault path, and does nothing if that folder
            // doesn't exist. The path is quoted so that a folder name with spaces reaches
            // explorer.exe as one argument.
            string? dir = Path.GetDirectoryName(PathText.Text);
            if (dir != null && Directory.Exists(dir))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }

        private void Back_Click(object sender, RoutedEventArgs e) => _main.ShowVault();
    }
}
