namespace DordaTo.App.Views;

/// <summary>
/// Count is text, not a number; Selectable defaults to true.
/// </summary>
public sealed record FilterItem(string Kind, string Category, string Title, string Icon, string Count, bool Selectable = true);
