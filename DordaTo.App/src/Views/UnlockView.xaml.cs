/*
 * Gates the vault behind the master password or, from a second panel, the recovery key.
 * Unlock_Click runs the store's check off the UI thread, then hands control to the main window on
 * success. From the third failure on, a one-second DispatcherTimer counts _wait down through Tick
 * and keeps Unlock disabled until it reaches zero. A recovery-key unlock loads the session and
 * then asks for a new master password before the vault is shown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DordaTo.App;
using DordaTo.Core;
using Microsoft.Win32;

namespace DordaTo.App.Views;

/// <summary>The full-window unlock surface.</summary>
public partial class UnlockView : UserControl
{
    // Static on purpose: the wrong-password count must survive the window being rebuilt.
    private static int _failures;
    private readonly MainWindow _main;
    /// <summary>
    /// The timer is stopped on Unloaded, so a discarded view stops counting down.
    /// </summary>
    private readonly DispatcherTimer _cooldown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seconds left in the current cooldown. While this is above zero, Unlock_Click returns at
    /// once.
    /// </summary>
    private int _wait;

    public UnlockView(MainWindow main)
    {
        _main = main;
        InitializeComponent();
        _cooldown.Tick += (_, _) => Tick(first: false);
        Loaded += (_, _) => Pw.Focus();
        Unloaded += (_, _) => _cooldown.Stop();
        // With no store, the null-coalescing false also hides the forgot link.
        if (!(App.Session.Store?.HasRecoveryKey ?? false))
            ForgotButton.Visibility = Visibility.Collapsed;      // nothing to recover with
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        if (_wait > 0 || App.Session.Store is not { } store) return;
        // The secret is read on the UI thread, so the background task only works with the string.
        string pw = Pw.Secret;
        if (pw.Length == 0) { Show("Enter your master password."); return; }
        SetBusy(true);
        // SetBusy disables the button and box while the check runs, so a second click cannot start
        // another attempt.
        bool ok = await Task.Run(() => store.TryUnlock(pw));
        SetBusy(false);

        if (ok)
        {
            _failures = 0;
            _main.EnterVault();
            return;
        }
        _failures++;
        Pw.Secret = "";
        Pw.Focus();
        if (_failures >= 3)
        {
            // Failures 3, 4, 5 and 6 give 2, 4, 8 and 16 s. From 7 on, the shift is held at 5
            // (32), and the outer Min cuts that to 30.
            _wait = Math.Min(30, 1 << Math.Min(_failures - 2, 5));   // 3→2s 4→4s 5→8s …, capped at 30
            // first: true shows the countdown and disables Unlock without taking off a second.
            Tick(first: true);
            _cooldown.Start();
        }
        else Show("That password isn't right. Try again.");
    }

    private void Tick(bool first = false)
    {
        if (!first) _wait--;
        if (_wait <= 0)
        {
            _cooldown.Stop();
            UnlockButton.IsEnabled = true;
            Show("That password isn't right. Try again.");
        }
        else
        {
            UnlockButton.IsEnabled = false;
            Show($"Too many wrong passwords. Try again in {_wait} s.");
        }
    }

    // ---- Forgot my master password ------------------------------------------

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        PasswordPanel.Visibility = Visibility.Collapsed;
        RecoveryPanel.Visibility = Visibility.Visible;
        RecoveryBox.Focus();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        RecoveryPanel.Visibility = Visibility.Collapsed;
        PasswordPanel.Visibility = Visibility.Visible;
        Pw.Focus();
    }

    private async void Recover_Click(object sender, RoutedEventArgs e)
    {
        if (App.Session.Store is not { } store) return;
        string key = RecoveryBox.Text;
        RecoverButton.IsEnabled = false;
        bool ok = await Task.Run(() => store.TryUnlockWithRecoveryKey(key));
        RecoverButton.IsEnabled = true;
        if (!ok) { RecoveryError.Text = "That recovery key doesn't open this vault. Check it and try again."; RecoveryError.Visibility = Visibility.Visible; return; }

        // The failure count is reset, so the next cooldown starts again only at a third failure.
        _failures = 0;
        RecoveryBox.Text = "";
        if (!App.Session.IsUnlocked) return;
        _main.MarkUnlocked();
        App.Session.LoadAfterUnlock();

        // The vault was opened with the recovery key, so the user is asked for a new master password.
        var dialog = new PasswordDialog(PasswordDialog.Mode.Set, false) { Owner = _main, Title = "Choose a new master password", Intro = "Your vault is open. Choose a new master password — you'll get a new recovery key too, and the old one will stop working." };
        bool chosen = dialog.ShowDialog() == true;
        // The session is checked again after the modal dialog closes. Nothing more is shown if it
        // is no longer unlocked.
        if (!App.Session.IsUnlocked) return;
        if (chosen && dialog.NewRecoveryKey is { } newKey)
            _main.ShowRecoveryKey(newKey, () => _main.ShowVault(null));
        else
            _main.ShowVault(null);
    }

    private void SetBusy(bool busy)
    {
        UnlockButton.IsEnabled = !busy;
        Pw.IsEnabled = !busy;
        // Hidden rather than Collapsed keeps the indicator's space, so the layout does not shift.
        Busy.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        if (busy) Error.Visibility = Visibility.Collapsed;
    }

    private void Show(string text)
    {
        Error.Text = text;
        Error.Visibility = Visibility.Visible;
    }
}
