using DordaTo.Core;

namespace DordaTo.Core.Tests;

public class ImportTests
{
    [Theory]
    [InlineData("name,url,username,password", "Chrome or Edge")]
    [InlineData("url,username,password,httprealm,formactionorigin,guid,timeCreated", "Firefox")]
    [InlineData("folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp", "Bitwarden")]
    [InlineData("name,url,email,username,password,note,totp,createTime,modifyTime,vault", "Proton Pass")]
    [InlineData("url,username,password,totp,extra,name,grouping,fav", "LastPass")]
    [InlineData("Title,Url,Username,Password,OTPAuth,Favorite,Archived,Tags,Notes", "1Password")]
    [InlineData("Group,Title,Username,Password,URL,Notes,TOTP,Icon,Last Modified,Created", "KeePassXC")]
    [InlineData("site,login,pwd", "CSV")]
    public void FormatIsNamedWhenItsWholeSignatureIsPresent(string header, string format) =>
        Assert.Equal(format, CsvImporter.FromText(header + "\n").FormatName);

    [Fact]
    public void Job12_ImportMapsColumnsAndPlansAgainstTheVault()
    {
        var existing = new VaultAccount
        {
            Name = "Shop", Website = "https://www.shop.example",
            Logins = [new VaultLogin { Label = "me", Username = "me", Password = "one" }],
        };
        var trashed = new VaultAccount { Name = "Old", Website = "old.example", DeletedAt = DateTimeOffset.UtcNow };
        // Row 1 repeats the existing login (username compared ignoring case). Row 5 is empty and
        // skipped. The trashed Old is not merged into. Row 4 takes its name from the URL host.
        // Rows 6 and 7 share one new account.
        var importer = CsvImporter.FromText(
            "name,url,username,password,grouping,fav,secret question,guid\n" +
            "Shop,shop.example,ME,one,Stores,,,1\n" +
            "Shop,shop.example,you,two,Stores,1,pet,2\n" +
            "Old,old.example,me,x,,,,3\n" +
            ",https://www.mail.example/in,al@mail.example,three,,,,4\n" +
            ",,,,,,,5\n" +
            "Mail,,,four,,,,6\n" +
            "Mail,,,five,,,,7\n");

        // Unknown headers become custom fields, while guid is ignored.
        Assert.Equal(
            [ImportField.AccountName, ImportField.Website, ImportField.Username, ImportField.Password,
             ImportField.Category, ImportField.Favorite, ImportField.CustomField, ImportField.Ignore],
            importer.Columns.Select(c => c.Field));

        var plan = importer.Plan([existing, trashed]);
        Assert.Equal((5, 1, 1), (plan.LoginsAdded, plan.Duplicates, plan.SkippedRows));
        var shop = Assert.Single(plan.UpdatedAccounts);
        Assert.Equal(existing.Id, shop.Id);
        // Planning works on copies and leaves the vault's accounts untouched.
        Assert.Single(existing.Logins);
        Assert.True(shop.Favorite);
        Assert.Equal("Stores", shop.Category);
        Assert.Equal("pet", Assert.Single(shop.Logins[1].Fields).Value);

        Assert.Equal(["Old", "mail.example", "Mail"], plan.NewAccounts.Select(a => a.Name));
        var mail = plan.NewAccounts[1].Logins[0];
        // A username that looks like an email is moved to Email and also used as the label.
        Assert.Equal(("al@mail.example", null, "al@mail.example"), (mail.Email, mail.Username, mail.Label));
        Assert.Equal(["Login 1", "Login 2"], plan.NewAccounts[2].Logins.Select(l => l.Label));

        importer.MergeIntoExisting = false;
        Assert.Empty(importer.Plan([existing]).UpdatedAccounts);

        importer.Columns[2].Field = ImportField.Email;
        // Remapping a column changes later plans, and values keep their case.
        Assert.Equal("ME", importer.Plan([]).NewAccounts[0].Logins[0].Email);
    }

    [Fact]
    public void FromText_RefusesEmptyFilesAndFilesWithoutCredentials_AndIgnoresDuplicateMappings()
    {
        Assert.Throws<FormatException>(() => CsvImporter.FromText(""));
        Assert.Throws<FormatException>(() => CsvImporter.FromText("name,url,notes\nA,a.example,x\n"));

        // A second column for Password is ignored, but several hidden custom fields are allowed.
        var twice = CsvImporter.FromText("password,pass,,totp,otp\n");
        Assert.Equal([ImportField.Password, ImportField.Ignore, ImportField.Ignore, ImportField.HiddenCustomField, ImportField.HiddenCustomField],
            twice.Columns.Select(c => c.Field));
    }

    [Fact]
    public void Plan_ReadsBitwardenFieldsWhileThatColumnIsIgnored()
    {
        var importer = CsvImporter.FromText(
            "name,login_username,login_password,fields,login_totp\n" +
            "Bank,me,pw,\"PIN: 1234\nhint: a: b\nloose\",otpauth://x\n");
        var fields = importer.Plan([]).NewAccounts[0].Logins[0].Fields;
        // Each fields line splits at its first ": ". A line without one gets the name Field, and
        // the TOTP column comes first.
        Assert.Equal([("login_totp", "otpauth://x", true), ("PIN", "1234", false), ("hint", "a: b", false), ("Field", "loose", false)],
            fields.Select(f => (f.Name, f.Value, f.Hidden)));

        importer.Columns[3].Field = ImportField.Notes;
        // Once the fields column is mapped elsewhere, its lines are no longer split into fields.
        Assert.Single(importer.Plan([]).NewAccounts[0].Logins[0].Fields);
    }

    [Fact]
    public void CsvReader_QuotesLineBreaksAndDelimiters()
    {
        // The BOM is dropped, blank lines are skipped, and quoted line breaks are kept.
        var rows = CsvReader.Parse("\uFEFFa,\"b,\"\"c\"\"\",\"line\r\nbreak\"\r\n\r\nx,,\"\"\n");
        Assert.Equal(2, rows.Count);
        Assert.Equal(["a", "b,\"c\"", "line\r\nbreak"], rows[0]);
        Assert.Equal(["x", "", ""], rows[1]);
        // Quotes inside an unquoted field are kept as they are.
        Assert.Equal(["a\"b\"", "c"], CsvReader.Parse("a\"b\",c")[0]);

        // Only the first line counts, and commas inside quotes are ignored. A single column
        // defaults to a comma.
        Assert.Equal(';', CsvReader.DetectDelimiter("name;url;\"a,b,c\"\nx,y,z,w"));
        Assert.Equal('\t', CsvReader.DetectDelimiter("name\turl\tpassword"));
        Assert.Equal(',', CsvReader.DetectDelimiter("name"));
        Assert.Equal(["a", "b"], CsvReader.Parse("a;b")[0]);
    }

    [Theory]
    [InlineData("https://www.Example.com/login", "example.com")]
    [InlineData("mail.example.org", "mail.example.org")]
    [InlineData("  ", null)]
    [InlineData("http://", null)]
    public void Job7_HostOf(string website, string? host) => Assert.Equal(host, CsvImporter.HostOf(website));
}
