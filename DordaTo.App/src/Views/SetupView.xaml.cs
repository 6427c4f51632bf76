/*
 * Runs first-time setup. The user chooses whether the vault gets a master password; with one
 * chosen, the entry is checked by ValidateNewPassword. The vault is then created at
 * VaultStore.DefaultPath on a worker thread. On success the new store goes into the session, the
 * session is marked unlocked and loaded, and the view moves on to a recovery-key screen if a key
 * came back, or else to the vault.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DordaTo.App.Services;
using DordaTo.Core;

namespace DordaTo.App.Views
{
    /// <summary>
    /// First run: choose whether the vault has a master password. Without one the
    /// vault is encrypted and opens automatically for that account;
    /// with one, a recovery key is handed out.
    /// </summary>
    public partial class SetupView : UserControl
    {
        private readonly MainWindow _main;

        public SetupView(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            Loaded += (_, _) => Pw.Focus();
        }

        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            if (PasswordPanel is null) return; // raised while the layout is still loading
            bool with = WithPassword.IsChecked == true;
            PasswordPanel.Visibility = with ? Visibility.Visible : Visibility.Collapsed;
            NoPasswordWarning.Visibility = with ? Visibility.Collapsed : Visibility.Visible;
            Error.Visibility = Visibility.Collapsed;
        }

        private void Pw_Changed(object sender, EventArgs e) => Meter.Update(Pw.Secret);

        /// <summary>
        /// Returns the first problem found, checking length, then strength, then the match, or null
        /// when all pass. For example, "abc" is reported as too short even if the confirmation
        /// differs.
        /// </summary>
        public static string? ValidateNewPassword(string pw, string confirm)
        {
            if (pw.Length < 8) return "The master password must be at least 8 characters.";
            if (PasswordStrength.Estimate(pw).Score == 0)
                return "That password is too easy to guess. Try a longer phrase.";
            if (pw != confirm) return "The two passwords don't match.";
            return null;
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            string? pw = null;
            // With the no-password option, pw stays null and is passed to Create as null.
            if (WithPassword.IsChecked == true)
            {
                string? problem = ValidateNewPassword(Pw.Secret, Pw2.Secret);
                if (problem != null) { ShowError(problem); return; }
                pw = Pw.Secret;
            }
            Error.Visibility = Visibility.Collapsed;
            CreateButton.IsEnabled = false;
            Busy.Visibility = Visibility.Visible;
            try
            {
                // Key derivation is slow, so keep it off the UI thread.
                var (store, recoveryKey) = await Task.Run(() =>
                    (VaultStore.Create(VaultStore.DefaultPath, pw, out string? rk), rk));
                App.Session.Store = store;
                _main.MarkUnlocked();
                App.Session.LoadAfterUnlock();
                // A null key goes straight to the vault. Otherwise the key screen is shown first,
                // and it leads to the vault afterwards.
                if (recoveryKey != null) _main.ShowRecoveryKey(recoveryKey, () => _main.ShowVault());
                else _main.ShowVault();
            }
            catch (Exception ex)
            {
                ShowError("The vault could not be created: " + ex.Message);
                CreateButton.IsEnabled = true;
                Busy.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowError(string text)
        {
            Error.Text = text;
            Error.Visibility = Visibility.Visible;
        }
    }
}
