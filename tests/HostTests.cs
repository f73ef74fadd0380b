using System.Windows.Forms;

namespace ModernPlayer.Tests;

/// <summary>Facts and the vault, through the Windows DLLs' stand-ins.</summary>
[Collection("running")]
public class HostTests(App app)
{
    [Fact]
    public void TheFactsHoldEveryKeyAndTheScreen()
    {
        var facts = app.Ask("""{"op":"facts"}""", "facts").GetProperty("facts");
        var keys = facts.EnumerateObject().Select(p => p.Name);
        Assert.Equal(new[] { "stable", "maker", "model", "system", "arch", "screen", "network", "address", "dns", "zone" }, keys);
        var screen = Screen.PrimaryScreen.Bounds;
        Assert.Equal($"{screen.Width} × {screen.Height}", facts.GetProperty("screen").GetString());
        Assert.Equal(TimeZoneInfo.Local.Id, facts.GetProperty("zone").GetString());
    }

    [Fact]
    public void ASealOpensOnlyWithItsBindAndUnchanged()
    {
        string? Vault(string op, string text, string bind) =>
            app.Ask($$"""{"op":"{{op}}","text":"{{text}}","bind":"{{bind}}"}""", "vault").GetProperty("text").GetString();

        var sealedText = Vault("seal", "secret", "one")!;
        Assert.Equal("secret", Vault("unseal", sealedText, "one"));
        Assert.Null(Vault("unseal", sealedText, "two"));
        var changed = Convert.FromBase64String(sealedText);
        changed[changed.Length / 2] ^= 1;
        Assert.Null(Vault("unseal", Convert.ToBase64String(changed), "one"));
    }
}
