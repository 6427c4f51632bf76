using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace DordaTo.App.Services;

/// <summary>
/// Copies secrets and clears them again after a delay, but only while the clipboard still holds
/// what was put there, so something the user copied since is left alone.
/// </summary>
public static class SecureClipboard
{
    private static string? _ours;
    private static DispatcherTimer? _timer;

    /// <returns>False when the clipboard can't be reached (another program holds it).</returns>
    public static bool Copy(string text, int seconds)
    {
        try { Clipboard.SetText(text); }
        catch (ExternalException) { return false; }
        _ours = text;
        _timer?.Stop();
        // 0 = never cleared.
        if (seconds > 0)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            _timer.Tick += (_, _) => ClearIfOurs();
            _timer.Start();
        }
        return true;
    }

    public static void ClearIfOurs()
    {
        _timer?.Stop();
        if (_ours is null) return;
        try
        {
            if (Clipboard.ContainsText() && Clipboard.GetText() == _ours) Clipboard.Clear();
        }
        catch (ExternalException) { }
        _ours = null;
    }
}
