using System.Threading.Tasks;
using System.Windows;
using DordaTo.App.Services;

namespace DordaTo.App.Views;

/// <summary>
/// Chooses the password an exported backup is encrypted with: the vault's own master
/// password, which is checked before it is accepted, or another password.
/// </summary>
public partial class BackupPasswordDialog : Window
{
    private readonly bool _hasMaster;

    public string Password { get; private set; } = "";

    public BackupPasswordDialog()
    {
        InitializeComponent();
        // A missing store counts as having no master password.
        _hasMaster = App.Session.Store?.HasMasterPassword ?? false;
        if (!_hasMaster)
        {
            // No master password to choose from — there is only one option.
            ChoicePanel.Visibility = Visibility.Collapsed;
            UseOther.IsChecked = true;
        }
        // Sets the initial panel visibility; handlers raised during InitializeComponent return
        // early on the IsInitialized check.
        Choice_Changed(this, new RoutedEventArgs());
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            NativeMethods.SetDarkTitleBar(hwnd, BrandTheme.IsDark(Application.Current));
            NativeMethods.SetHideFromCapture(hwnd, App.Session.Settings.HideFromScreenCapture);
        };
        // Focus goes to whichever password box the chosen option shows.
        Loaded += (_, _) => (UseMaster.IsChecked == true ? Master : New1).Focus();
    }

    /// <summary>Use the vault's own master password rather than making one up for the backup.</summary>
    private bool MasterChosen => _hasMaster && UseMaster.IsChecked == true;

    private void Choice_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        MasterPanel.Visibility = MasterChosen ? Visibility.Visible : Visibility.Collapsed;
        OtherPanel.Visibility = MasterChosen ? Visibility.Collapsed : Visibility.Visible;
        Error.Visibility = Visibility.Collapsed;
    }

    private void New1_Changed(object sender, System.EventArgs e) => Meter.Update(New1.Secret);

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        Error.Visibility = Visibility.Collapsed;
        if (!MasterChosen)
        {
            // A null result means both entries are acceptable; otherwise it is the message to
            // show.
            var problem = SetupView.ValidateNewPassword(New1.Secret, New2.Secret);
            if (problem != null) { Show(problem); return; }
            Password = New1.Secret; DialogResult = true;
            return;
        }
        // Same master password — it must actually be it. Checked off the UI thread.
        var pw = Master.Secret;
        if (pw.Length == 0) { Show("Enter your master password."); return; }
        var store = App.Session.Store;
        // A store that is gone or locked means there is nothing to verify against, so the dialog
        // closes without a result.
        if (store is null || !store.IsUnlocked) { Close(); return; }
        // Both buttons are disabled so the user can neither confirm twice nor close mid-check.
        OkButton.IsEnabled = CancelButton.IsEnabled = false;
        Busy.Visibility = Visibility.Visible;
        var ok = await Task.Run(() => store.VerifyPassword(pw));
        // The window may have closed during the check; setting DialogResult then would throw.
        if (!IsLoaded) return;
        if (ok) { Password = pw; DialogResult = true; return; }
        OkButton.IsEnabled = CancelButton.IsEnabled = true;
        Busy.Visibility = Visibility.Collapsed;
        Show("That isn't your master password.");
        // A wrong entry is cleared so the next attempt starts empty.
        Master.Secret = "";
        Master.Focus();
    }

    private void Show(string text)
    {
        Error.Text = text;
        Error.Visibility = Visibility.Visible;
    }
}
