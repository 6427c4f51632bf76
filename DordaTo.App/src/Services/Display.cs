using System.Windows.Media;
using DordaTo.Core;

namespace DordaTo.App.Services;

/// <summary>How websites are shown and opened.</summary>
public static class Display
{
    /// <summary>The host of a web address without "www.", or null.</summary>
    public static string? Host(string? website) => CsvImporter.HostOf(website);

    /// <summary>An http or https address to open, or null; a bare host is taken as https.</summary>
    public static Uri? OpenableUrl(string? website)
    {
        if (string.IsNullOrWhiteSpace(website)) return null;
        var s = website.Trim();
        if (!s.Contains("://")) s = "https://" + s;
        return Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Host.Length > 0
               && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : null;
    }
}

/// <summary>The avatar's colour: always the same one for the same name.</summary>
public static class AvatarBrushConverter
{
    private static readonly Brush[] Palette = new[]
    {
        "#0063B1", "#2D7D9A", "#00866B", "#498205", "#8E562E", "#C239B3", "#744DA9", "#CA5010",
    }.Select(c => (Brush)new BrushConverter().ConvertFromString(c)!).ToArray();

    public static Brush For(string? name)
    {
        // string.GetHashCode differs between runs, so the name is hashed here.
        var hash = 0;
        foreach (var c in (name ?? "").Trim().ToLowerInvariant()) hash = unchecked(hash * 31 + c);
        return Palette[(int)((uint)hash % Palette.Length)];
    }
}

/// <summary>The letter shown in the avatar.</summary>
public static class InitialConverter
{
    public static string For(string? name) =>
        (name ?? "").FirstOrDefault(char.IsLetterOrDigit) is var c && c != default
            ? char.ToUpperInvariant(c).ToString() : "?";
}
