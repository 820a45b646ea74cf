/*
 * Round-trips saved credentials and refresh tokens through CredentialStore and TokenStore in a
 * temporary folder. It checks that the files do not hold the secrets as plain text, that fresh
 * store instances read them back, and that Clear removes them. It also checks that an unreadable
 * file loads as null and is removed.
 */
using System.IO;
using System.Text;
using CalnoLor.Native.Services;
using Xunit;

namespace CalnoLor.Native.Tests;

public class SavedSignInTests
{
    [Fact]
    public void CredentialsAndTokensAreSavedEncryptedLoadedAndCleared()
    {
        using var temp = new TempFolder();
        var credentials = new CredentialStore(temp.Path);
        var tokens = new TokenStore(temp.Path);

        credentials.Save(new SavedCredentials { Username = "cashier1", Password = "s3cret-pass", RememberMe = true });
        tokens.Save(new SavedTokens { SiteId = 12, Role = "manager", RefreshToken = "refresh-abc" });

        // The raw file bytes, read as UTF-8, must not contain the password, and the same holds for
        // the refresh token on the next line.
        Assert.DoesNotContain("s3cret-pass", Encoding.UTF8.GetString(File.ReadAllBytes(temp.File("credentials.dat"))));
        Assert.DoesNotContain("refresh-abc", Encoding.UTF8.GetString(File.ReadAllBytes(temp.File("tokens.dat"))));

        // New instances on the same folder show that the values were read from disk, not kept in
        // memory.
        var c = new CredentialStore(temp.Path).Load();
        Assert.Equal(("cashier1", "s3cret-pass", true), (c.Username, c.Password, c.RememberMe));
        var t = new TokenStore(temp.Path).Load();
        Assert.Equal((12, "manager", "refresh-abc"), (t.SiteId, t.Role, t.RefreshToken));

        credentials.Clear();
        tokens.Clear();
        Assert.Null(credentials.Load());
        Assert.Null(tokens.Load());
    }

    [Fact]
    public void AnUnreadableFileLoadsAsNothingAndIsDeleted()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("credentials.dat"), "not encrypted");
        File.WriteAllText(temp.File("tokens.dat"), "not encrypted");

        Assert.Null(new CredentialStore(temp.Path).Load());
        Assert.Null(new TokenStore(temp.Path).Load());
        // Load deletes a file it cannot read, so a later Load also finds nothing.
        Assert.False(File.Exists(temp.File("credentials.dat")));
        Assert.False(File.Exists(temp.File("tokens.dat")));
    }
}
