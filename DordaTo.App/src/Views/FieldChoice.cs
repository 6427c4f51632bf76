using DordaTo.Core;

namespace DordaTo.App.Views;

/// <summary>A field the user can point a column at, as shown in the column dropdowns.</summary>
public sealed record FieldChoice(ImportField Field, string Text);
