using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DordaTo.Core;

namespace DordaTo.App.ViewModels;

/// <summary>
/// The account editor's form. ToModel gives back the stored account with the form's values, so an
/// untouched form gives back the same account; a changed password goes into the login's history.
/// </summary>
public sealed class AccountEditVm
{
    private readonly VaultAccount _source;

    /// <summary>A new account, with one empty login to fill in.</summary>
    public AccountEditVm() : this(new VaultAccount(), isNew: true) => AddLogin();

    public AccountEditVm(VaultAccount account) : this(account.Clone(), isNew: false) { }

    private AccountEditVm(VaultAccount source, bool isNew)
    {
        _source = source;
        IsNew = isNew;
        Name = source.Name;
        Website = source.Website ?? "";
        Category = source.Category ?? "";
        Tags = string.Join(", ", source.Tags);
        Favorite = source.Favorite;
        Notes = source.Notes ?? "";
        Logins = new(source.Logins.Select(l => new LoginEditVm(l)));
    }

    public bool IsNew { get; }
    public string Name { get; set; }
    public string Website { get; set; }
    public string Category { get; set; }
    /// <summary>Separated by commas.</summary>
    public string Tags { get; set; }
    public bool Favorite { get; set; }
    public string Notes { get; set; }
    public ObservableCollection<LoginEditVm> Logins { get; }

    public void AddLogin() =>
        Logins.Add(new LoginEditVm(new VaultLogin { Label = Logins.Count == 0 ? "Login" : $"Login {Logins.Count + 1}" }));

    public VaultAccount ToModel()
    {
        var a = _source.Clone();
        a.Name = Name.Trim();
        a.Website = Blank(Website)?.Trim();
        a.Category = Blank(Category)?.Trim();
        a.Tags = [.. Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        a.Favorite = Favorite;
        a.Notes = Blank(Notes);
        // A login with nothing filled in is dropped rather than saved empty.
        a.Logins = [.. Logins.Where(l => !l.IsBlank).Select(l => l.ToModel())];
        return a;
    }

    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

public sealed class LoginEditVm : INotifyPropertyChanged
{
    private readonly VaultLogin _source;
    private string _password;

    public LoginEditVm(VaultLogin source)
    {
        _source = source;
        Label = source.Label;
        Username = source.Username ?? "";
        Email = source.Email ?? "";
        _password = source.Password ?? "";
        Notes = source.Notes ?? "";
        Fields = new(source.Fields.Select(f => new FieldEditVm { Name = f.Name, Value = f.Value, Hidden = f.Hidden }));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Label { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }

    /// <summary>Raises PropertyChanged, since the generator sets it from code.</summary>
    public string Password
    {
        get => _password;
        set { _password = value; OnChanged(); }
    }

    public string Notes { get; set; }
    public ObservableCollection<FieldEditVm> Fields { get; }

    public bool IsBlank => string.IsNullOrWhiteSpace(Username) && string.IsNullOrWhiteSpace(Email)
        && string.IsNullOrEmpty(Password) && string.IsNullOrWhiteSpace(Notes) && Fields.All(f => f.IsBlank);

    internal VaultLogin ToModel()
    {
        var l = _source.Clone();
        l.Label = Label.Trim();
        l.Username = AccountEditVm.Blank(Username)?.Trim();
        l.Email = AccountEditVm.Blank(Email)?.Trim();
        l.Notes = AccountEditVm.Blank(Notes);
        l.Fields = [.. Fields.Where(f => !f.IsBlank).Select(f => new CustomField { Name = f.Name.Trim(), Value = f.Value, Hidden = f.Hidden })];
        l.ChangePassword(string.IsNullOrEmpty(Password) ? null : Password);
        return l;
    }

    private void OnChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}

public sealed class FieldEditVm
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Hidden { get; set; }

    internal bool IsBlank => string.IsNullOrWhiteSpace(Name) && string.IsNullOrEmpty(Value);
}
