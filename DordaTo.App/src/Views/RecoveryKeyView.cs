/*
 * Shows a recovery key with copy and save options and enables Continue only once the user ticks
 * the confirmation box. The key lives in _key for the view's lifetime, and its on-screen copy is
 * blanked when the view unloads. Continue hands control back through the onDone callback.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DordaTo.App.Views;

/// <summary>The recovery key, shown once — when it's created, and after the master password changes.</summary>
public partial class RecoveryKeyView : UserControl
{
    private readonly string _key;
    private readonly Action _onDone;

    public RecoveryKeyView(string key, Action onDone)
    {
        _key = key;
        _onDone = onDone;
        InitializeComponent();
        KeyText.Text = key;
        // Don't leave the key sitting in a control nobody is looking at.
        Unloaded += (_, _) => KeyText.Text = "";
    }

    /// <summary>
    /// Copying goes through MainWindow.CopySecret; if the view isn't hosted in a MainWindow, the
    /// click does nothing.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.CopySecret(_key, "Recovery key");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save recovery key",
            FileName = "GalvoNor Vault recovery key.txt",
            Filter = "Text file (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        // Overwrites any existing file at the chosen path and writes the key as plain text,
        // stamped with the current local time.
        File.WriteAllText(dialog.FileName,
            "GalvoNor Vault — recovery key\r\n\r\n    " + _key + "\r\n\r\n"
            + $"Created: {DateTime.Now:d MMMM yyyy HH:mm}\r\n\r\n"
            + "Use this key on the unlock screen (\"Forgot your master password?\") if you forget your master password.\r\n"
            + "Keep it private and somewhere safe. Anyone with this key and your vault file can open your vault.\r\n"
            + "A new key replaces this one whenever you change your master password.\r\n");
        (Window.GetWindow(this) as MainWindow)?.ShowToast("Recovery key saved");
    }

    private void Confirm_Changed(object sender, RoutedEventArgs e)
    {
        // Continue stays enabled only while the box is ticked; unticking it disables Continue
        // again.
        ContinueButton.IsEnabled = Confirm.IsChecked == true;
    }

    /// <summary>
    /// Invokes the caller's callback, which decides where to go next.
    /// </summary>
    private void Continue_Click(object sender, RoutedEventArgs e) => _onDone();
}
