/*
 * Hosts a generator panel in its own window. Every value the panel copies is recorded in the
 * session, and the Use button also records the current value, stores it in Result and closes the
 * dialog with a true result.
 */
using System.Windows;

namespace DordaTo.App.Views;

/// <summary>
/// Standalone generator dialog. The chosen value is remembered and returned
/// through Result.
/// </summary>
public partial class GeneratorDialog : Window
{
    public string? Result { get; private set; }

    public GeneratorDialog()
    {
        InitializeComponent();
        Panel.Copied += App.Session.RememberGenerated;
        // The window handle only exists from SourceInitialized on; the title-bar theme and
        // screen-capture hiding follow the app theme and settings.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            DordaTo.App.Services.NativeMethods.SetDarkTitleBar(hwnd, DordaTo.App.Services.BrandTheme.IsDark(Application.Current));
            DordaTo.App.Services.NativeMethods.SetHideFromCapture(hwnd, App.Session.Settings.HideFromScreenCapture);
        };
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        // An empty value is ignored, so the dialog stays open and Result is left unchanged.
        if (Panel.Current.Length == 0) return;
        Result = Panel.Current;
        App.Session.RememberGenerated(Result);
        DialogResult = true;
    }
}
