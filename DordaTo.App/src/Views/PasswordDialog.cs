/*
 * Dialog that sets, changes or confirms the master password. The mode decides which password
 * panels show. OK validates any new password, then checks the current one and sets the new one on
 * background tasks with the buttons disabled. _done marks success: OnClosing uses it to decide
 * whether a non-cancellable dialog may close, and the finally block uses it to decide whether to
 * leave the busy state.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DordaTo.App.Services;

namespace DordaTo.App.Views;

/// <summary>Set, change, or confirm the master password. Runs the slow key work off the UI thread so
/// the progress bar keeps moving.</summary>
public partial class PasswordDialog : Window
{
    /// <summary>
    /// Set hides the current-password panel, Confirm hides the new-password panels, and Change
    /// shows both.
    /// </summary>
    public enum Mode { Set, Change, Confirm }

    private readonly Mode _mode;
    private readonly bool _canCancel;
    private bool _done;

    /// <summary>The recovery key, when one was just created — the caller shows it before locking.</summary>
    public string? NewRecoveryKey { get; private set; }

    /// <summary>
    /// Write-only hooks that let the caller reword the dialog after construction.
    /// </summary>
    public string Intro { set => IntroText.Text = value; }
    public string OkText { set => OkButton.Content = value; }

    public PasswordDialog(Mode mode, bool canCancel = true)
    {
        _mode = mode;
        _canCancel = canCancel;
        InitializeComponent();

        CurrentPanel.Visibility = mode == Mode.Set ? Visibility.Collapsed : Visibility.Visible;
        NewPanel.Visibility = mode == Mode.Confirm ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;

        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            NativeMethods.SetDarkTitleBar(hwnd, BrandTheme.IsDark(System.Windows.Application.Current));
            // Applied once the native window handle exists, which is why this runs in
            // SourceInitialized and not in the constructor.
            NativeMethods.SetHideFromCapture(hwnd, App.Session.Settings.HideFromScreenCapture);
        };
        // Focus goes to the first field that is visible in this mode.
        Loaded += (_, _) => (mode == Mode.Set ? New1 : Current).Focus();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A non-cancellable dialog refuses to close until it succeeds, unless the main window is
        // locking.
        if (!_canCancel && !_done && !MainWindow.IsLocking)
        {
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

    private void New1_Changed(object sender, EventArgs e)
    {
        Meter.Update(New1.Secret);
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        var store = App.Session.Store;
        // With no unlocked store there is nothing to verify or change, so the dialog closes with
        // no result.
        if (store is null || !store.IsUnlocked)
        {
            Close();
            return;
        }
        var current = Current.Secret;
        var new1 = New1.Secret;
        var new2 = New2.Secret;
        if (_mode != Mode.Confirm)
        {
            // Confirm has no new password to check, so validation is skipped.
            var problem = SetupView.ValidateNewPassword(new1, new2);
            if (problem is not null)
            {
                Show(problem);
                return;
            }
        }

        SetBusy(true);
        try
        {
            // Re-check the current password rather than trusting the in-memory key alone.
            if (_mode != Mode.Set && !await Task.Run(() => store.VerifyPassword(current)))
            {
                Show("The current master password isn't right.");
                Current.Secret = "";
                Current.Focus();
                return;
            }
            if (_mode != Mode.Confirm)
            {
                // Only Set and Change reach this step; the returned key is kept for the caller to
                // show.
                NewRecoveryKey = await Task.Run(() => store.SetMasterPassword(new1));
            }
            // Must be set before DialogResult, because setting DialogResult closes the window and
            // OnClosing checks _done.
            _done = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Show("Couldn't save: " + ex.Message);
        }
        finally
        {
            // On success the window is closing, so the busy state is left in place.
            if (!_done)
            {
                SetBusy(false);
            }
        }
    }

    private void SetBusy(bool busy)
    {
        OkButton.IsEnabled = CancelButton.IsEnabled = !busy;
        Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            Error.Visibility = Visibility.Collapsed;
        }
    }

    private void Show(string text)
    {
        Error.Text = text;
        Error.Visibility = Visibility.Visible;
    }
}
