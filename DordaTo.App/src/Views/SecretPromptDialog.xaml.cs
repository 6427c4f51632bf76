/*
 * Shows a modal prompt that reads one secret and hands it to a caller-supplied check on a worker
 * thread. The dialog closes with a true result only when that check returns null. Any string the
 * check returns, or the message of any exception it throws, is shown under the field, which is
 * then cleared for another try.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using DordaTo.App.Services;

namespace DordaTo.App.Views
{
    /// <summary>
    /// One password field, a cancel, and a ok that runs a
    /// check off the UI thread.
    /// </summary>
    public partial class SecretPromptDialog : Window
    {
        /// <summary>
        /// Returns null to accept the entered value, or the text to show as the error. It runs on a
        /// thread-pool thread, so it must not touch WPF controls.
        /// </summary>
        private readonly Func<string, string?> _check;

        public SecretPromptDialog(string title, string intro, string label, string okText,
            Func<string, string?> check)
        {
            _check = check;
            InitializeComponent();
            Title = title;
            IntroText.Text = intro;
            LabelText.Text = label;
            Secret.Label = label;
            OkButton.Content = okText;
            SourceInitialized += (_, _) =>
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                NativeMethods.SetDarkTitleBar(h, BrandTheme.IsDark(Application.Current));
                NativeMethods.SetHideFromCapture(h, App.Session.Settings.HideFromScreenCapture);
            };
            Loaded += (_, _) => Secret.Focus();
        }

        private async void Ok_Click(object sender, RoutedEventArgs e)
        {
            string value = Secret.Secret;
            if (string.IsNullOrEmpty(value)) { Show("Enter the password."); return; }
            // Both buttons stay disabled while the check runs, so the user can neither start a
            // second check nor cancel halfway.
            OkButton.IsEnabled = CancelButton.IsEnabled = false;
            Busy.Visibility = Visibility.Visible;
            Error.Visibility = Visibility.Collapsed;
            string? error;
            try { error = await Task.Run(() => _check(value)); }
            catch (Exception ex) { error = ex.Message; }
            // The window may have been closed while the check was running. In that case it returns
            // here, because setting DialogResult or touching controls on a closed window is not
            // possible.
            if (!IsLoaded) return;
            if (error is null) { DialogResult = true; return; }
            OkButton.IsEnabled = CancelButton.IsEnabled = true;
            Busy.Visibility = Visibility.Collapsed;
            Show(error);
            Secret.Secret = "";
            Secret.Focus();
        }

        private void Show(string text)
        {
            Error.Text = text;
            Error.Visibility = Visibility.Visible;
        }
    }
}
