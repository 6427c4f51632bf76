/*
 * Declares the shared enumerations. ImportField pins each member to an explicit number, and
 * HealthIssue is a flag set of powers of two, so Weak | Old combines to 5 and None is 0.
 */
namespace DordaTo.Core;

public enum KeyMode { Windows, MasterPassword }
public enum AppTheme { System, Light, Dark }
public enum RestoreMode { Merge, Replace }
public enum SafetyReason { Daily, Manual, BeforeImport, BeforeRestore }
public enum GeneratorMode { Characters, Passphrase }
public enum ImportField
{
    Ignore = 0,
    AccountName = 1,
    Website = 2,
    Username = 3,
    Email = 4,
    Password = 5,
    Notes = 6,
    Category = 7,
    Favorite = 8,
    Tags = 9,
    CustomField = 10,
    HiddenCustomField = 11,
}

[Flags]
public enum HealthIssue
{
    None    = 0,
    Weak    = 1,
    Reused  = 2,
    Old     = 4,
}
