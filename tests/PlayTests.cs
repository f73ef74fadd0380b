using System.Text.Json;

namespace ModernPlayer.Tests;

public class PlayTests
{
    static Func<JsonElement, bool> Player(string what) =>
        m => m.GetProperty("kind").GetString() == "player" && m.GetProperty("m").GetString() == what;

    [Fact]
    public void AClipPlaysUntilTheNextNavigation()
    {
        var clip = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "clip.mp4"));
        using var server = new Local(c => { c.Response.ContentType = "video/mp4"; c.Response.OutputStream.Write(clip, 0, clip.Length); });
        using var app = new App();
        app.Send($$"""{"op":"open","turn":1,"url":"{{server.Url}}clip.mp4"}""");
        app.Send("""{"op":"move","rect":{"x":0,"y":0,"w":320,"h":240}}""");
        Assert.Equal(1, app.Wait(Player("ready")).GetProperty("turn").GetInt32());
        Assert.Contains(app.Wait(Player("tracks")).GetProperty("video").EnumerateArray(), t => t.GetProperty("kind").GetString() == "VIDEO");
        Assert.Equal(10000, app.Wait(Player("time")).GetProperty("length").GetInt64());

        app.Navigate("http://tv.modernplayer.example/index.html");
        Thread.Sleep(1500);
        app.Take();
        Thread.Sleep(1500);
        Assert.False(app.Take().Any(Player("time")));
    }

    [Fact]
    public void AnAddressThatIsNotPlayableFails()
    {
        using var app = new App();
        app.Send("""{"op":"open","turn":4,"url":"file:///etc/passwd"}""");
        var failed = app.Wait(Player("failed"));
        Assert.Equal("PLAYER_ERROR_INVALID_URI", failed.GetProperty("why").GetString());
        Assert.Equal(4, failed.GetProperty("turn").GetInt32());
    }
}
