/*
 * Decides which page fills the Host area and keeps every vault page behind the session's unlocked
 * state. On load, Start opens the vault file at the default path. A missing file leads to setup.
 * An unreadable file closes the window, with a hint about safety copies. An opened store goes to
 * the password page or to Windows-account unlock. Locking can come from Ctrl+L, from minimizing,
 * from a five-second idle check, or from Windows session-lock and suspend events, and each of
 * these ends in LockNow. The window also shows timed toasts and puts secrets on the clipboard with
 * a clearing delay.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using DordaTo.App.Services;
using DordaTo.App.Views;
using DordaTo.Core;

namespace DordaTo.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the static App.Session on every use rather than caching it, because App replaces
        /// that object once during startup.
        /// </summary>
        private static Session S => App.Session;
        /// <summary>
        /// The idle check runs every five seconds, so an auto-lock can fire up to about five
        /// seconds after the limit has passed.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _idleTimer = new()
        { Interval = TimeSpan.FromSeconds(5) };
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new()
        { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Marks the start of the current unlocked stretch, so that idle time from before an unlock
        /// is not counted by CheckIdle.
        /// </summary>
        private DateTime _unlockedAt = DateTime.UtcNow;

        public MainWindow()
        {
            InitializeComponent();
            _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
            _idleTimer.Tick += (_, _) => CheckIdle();
            // SourceInitialized is the first point at which the window has a handle, and both the
            // title-bar call and capture hiding need one.
            SourceInitialized += (_, _) =>
            {
                NativeMethods.SetDarkTitleBar(Handle, BrandTheme.IsDark(Application.Current));
                ApplyCaptureSetting();
            };
            Loaded += (_, _) => Start();
            StateChanged += (_, _) =>
            {
                if (WindowState == WindowState.Minimized && S.Settings.LockOnMinimize)
                    LockNow();
            };
            // SystemEvents is static and would keep this window referenced, so Closed removes both
            // handlers again.
            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            Closed += (_, _) =>
            {
                SystemEvents.SessionSwitch -= OnSessionSwitch;
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            };
            InputBindings.Add(new System.Windows.Input.KeyBinding(
                new RelayCommand(LockNow), System.Windows.Input.Key.L, System.Windows.Input.ModifierKeys.Control));
            _idleTimer.Start();
        }

        private IntPtr Handle => new System.Windows.Interop.WindowInteropHelper(this).Handle;

        // ---------- Startup / lock management ----------
        private void Start()
        {
            string path = VaultStore.DefaultPath;
            if (!System.IO.File.Exists(path))
            {
                ShowSetup();
                return;
            }
            try
            {
                S.Store = VaultStore.Open(path);
            }
            catch (Exception ex) when (ex is VaultFormatException or System.IO.IOException or Microsoft.Data.Sqlite.SqliteException)
            {
                // Refuse to start rather than open blank and risk overwriting real data.
                var last = SafetyBackups.List().FirstOrDefault();
                // The hint appears only when at least one safety copy is listed; FirstOrDefault
                // takes the first entry, which the message names as the newest.
                var hint = last is null ? "" :
                    $"\n\nSafety copies of your vault are in:\n{SafetyBackups.Folder}" +
                    $"\nTo go back to one, close GalvoNor Vault, move vault.db somewhere else, " +
                    $"then copy the newest safety copy ({System.IO.Path.GetFileName(last.Path)}) into the vault folder and rename it vault.db.";
                MessageBox.Show(this, $"Your vault file could not be opened:\n{ex.Message}\n\n{path}\n\nThe file has not been changed.{hint}",
                    "GalvoNor Vault", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }

            // A master password leads to the unlock page. Without one, the store is tied to a
            // Windows account, so a matching sign-in opens it directly; any other account gets an
            // error and the window closes.
            if (S.Store.HasMasterPassword)
                ShowUnlock();
            else if (S.Store.TryUnlockWithWindows())
                EnterVault();
            else
            {
                MessageBox.Show(this,
                    "This vault has no master password and is protected by a Windows account, but it cannot be opened by the Windows account you are signed in with now.\n\n" +
                    "Sign in to Windows as the user who created it.",
                    "GalvoNor Vault", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        public void ShowSetup() => Host.Content = new SetupView(this);
        public void ShowUnlock() => Host.Content = new UnlockView(this);

        /// <summary>
        /// Restarts the auto-lock clock before loading data, so an unlock that followed a long idle
        /// stretch is not locked again at the next timer tick.
        /// </summary>
        public void EnterVault()
        {
            if (!S.IsUnlocked)
            {
                ShowUnlock();
                return;
            }
            MarkUnlocked();
            S.LoadAfterUnlock();
            ShowVault();
        }

        public void ShowVault(string? selectId = null)
        {
            if (!S.IsUnlocked)
                ShowUnlock();
            else
                Host.Content = new VaultView(this, selectId);
        }

        public void ShowSettings() => ShowPage(() => new SettingsView(this));
        public void ShowGenerator() => ShowPage(() => new GeneratorView(this));
        public void ShowImport() => ShowPage(() => new ImportView(this));
        public void ShowHealth() => ShowPage(() => new HealthView(this));
        public void ShowBackup() => ShowPage(() => new BackupView(this));
        /// <summary>
        /// Takes a factory so that a page is built only when the session is unlocked; a locked
        /// session is sent to the unlock page instead.
        /// </summary>
        private void ShowPage(Func<object> page)
        {
            if (!S.IsUnlocked)
            {
                ShowUnlock();
                return;
            }
            Host.Content = page();
        }

        public void ShowRecoveryKey(string key, Action onDone) => Host.Content = new RecoveryKeyView(key, onDone);

        /// <summary>
        /// While this is set, LockNow returns at once, so a second lock request raised while owned
        /// windows are closing does nothing.
        /// </summary>
        public static bool IsLocking { get; private set; }

        public void LockNow()
        {
            if (!S.CanLock || IsLocking) return;
            IsLocking = true;
            // The owned windows are copied with ToList first, because closing a window changes
            // OwnedWindows during the loop.
            try
            {
                // Close any windows this one owns, so nothing stays open
                // behind the unlock screen.
                foreach (var w in OwnedWindows.Cast<Window>().ToList())
                    w.Close();
            }
            finally { IsLocking = false; }
            // The page showing secrets is removed before the session locks.
            Host.Content = null;
            S.Lock();
            ShowUnlock();
        }

        public void MarkUnlocked() => _unlockedAt = DateTime.UtcNow;

        private void CheckIdle()
        {
            int minutes = S.Settings.AutoLockMinutes;
            // A value of zero or below turns auto-lock off.
            if (minutes <= 0 || !S.CanLock) return;
            // Idle time counts from the later of the last input and the unlock.
            TimeSpan idle = NativeMethods.IdleTime();
            TimeSpan active = DateTime.UtcNow - _unlockedAt;
            // Uses the smaller of the two spans. Example with a 10-minute limit: no input for 30
            // minutes but unlocked 4 minutes ago gives 4, so no lock. Unlocked 20 minutes ago with
            // no input for 11 minutes gives 11, so it locks.
            if ((idle < active ? idle : active) >= TimeSpan.FromMinutes(minutes))
                LockNow();
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (!S.Settings.LockOnWindowsLock) return;
            // The lock is passed to the UI thread with BeginInvoke, because LockNow changes the
            // window's content.
            if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.ConsoleDisconnect)
                Dispatcher.BeginInvoke(new Action(LockNow));
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Suspend is governed by the same LockOnWindowsLock setting as a Windows lock.
            if (!S.Settings.LockOnWindowsLock) return;
            if (e.Mode == PowerModes.Suspend)
                Dispatcher.BeginInvoke(new Action(LockNow));
        }

        public void ApplyCaptureSetting()
        {
            // The handle is zero until SourceInitialized, which calls this method again once the
            // handle exists.
            if (Handle != IntPtr.Zero)
                NativeMethods.SetHideFromCapture(Handle, S.Settings.HideFromScreenCapture);
        }

        public void ShowToast(string message)
        {
            ToastText.Text = message;
            Toast.Visibility = Visibility.Visible;
            // Stopping before starting restarts the countdown, so a new message gets its full
            // three seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Puts a secret on the clipboard and schedules it to be cleared, using the
        /// user's chosen delay, and says so in a toast.
        /// </summary>
        public void CopySecret(string value, string what)
        {
            // A null or empty value copies nothing and shows no toast.
            if (string.IsNullOrEmpty(value)) return;
            int seconds = S.Settings.ClipboardClearSeconds;
            // A false result from Copy gives a retry message. A delay of zero or less leaves out
            // the clearing time.
            if (SecureClipboard.Copy(value, seconds))
                ShowToast(seconds > 0 ? $"{what} copied — clears in {seconds} s" : $"{what} copied");
            else
                ShowToast("Couldn't reach the clipboard — try again");
        }

        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
            Topmost = true;       // brief trick to force focus on reactivation
            Topmost = false;
        }
    }

    /// <summary>Minimal ICommand for keyboard shortcuts.</summary>
    internal sealed class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action run;
        public RelayCommand(Action run) => this.run = run;
        /// <summary>
        /// CanExecute always returns true and CanExecuteChanged is never raised, so a bound key
        /// always runs the action.
        /// </summary>
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
        public event EventHandler? CanExecuteChanged { add { } remove { } }
    }
}
