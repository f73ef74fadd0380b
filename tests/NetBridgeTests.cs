using System.Net;
using System.Text;

namespace ModernPlayer.Tests;

/// <summary>The page's requests through the net bridge, against a small server on the App's proxy that stands for every host.</summary>
[Collection("running")]
public class NetBridgeTests(App app)
{
    /// <summary>Answers with its method and the request's headers, after the redirects and delays that the path asks for.</summary>
    static void Answer(HttpListenerContext c)
    {
        var path = c.Request.Url.AbsolutePath;
        if (path == "/slow") Thread.Sleep(10_000);
        if (path == "/big")
        {
            c.Response.ContentLength64 = 200L << 20;
            return;
        }
        if (path is "/same" or "/cross" or "/see-other" or "/inside")
        {
            c.Response.StatusCode = path == "/see-other" ? 303 : 302;
            c.Response.RedirectLocation = path == "/cross" ? "http://other.example/echo" : path == "/inside" ? "http://192.168.1.10/echo" : "/echo";
            return;
        }
        var text = new StringBuilder(c.Request.HttpMethod + "\n");
        foreach (var name in c.Request.Headers.AllKeys) text.Append(name).Append(": ").Append(c.Request.Headers[name]).Append('\n');
        c.Response.StatusCode = 202;
        var bytes = Encoding.UTF8.GetBytes(text.ToString());
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    Local Server() => new(Answer, $"http://*:{app.Proxy}/");

    static string Through(string url) => "http://net.modernplayer.example/?u=" + Uri.EscapeDataString(url);

    static string Header(HttpResponseMessage r, string name) =>
        r.Headers.TryGetValues(name, out var v) || r.Content.Headers.TryGetValues(name, out v) ? string.Join(",", v) : "";

    [Fact]
    public void ARequestComesBackThroughEitherAddress()
    {
        using var server = Server();
        using var page = app.Page();
        var url = "http://media.example/echo";
        var ownHost = page.GetAsync(Through(url)).Result;
        Assert.Equal(HttpStatusCode.Accepted, ownHost.StatusCode);
        Assert.StartsWith("GET\n", ownHost.Content.ReadAsStringAsync().Result);
        Assert.Equal(Uri.EscapeDataString(url), Header(ownHost, "X-MP-Url"));
        Assert.Equal("0", Header(ownHost, "X-MP-Redirected"));
        Assert.Equal("http://tv.modernplayer.example", Header(ownHost, "Access-Control-Allow-Origin"));

        var own = page.GetAsync("http://tv.modernplayer.example/__net?u=" + Uri.EscapeDataString(url)).Result;
        Assert.Equal(HttpStatusCode.Accepted, own.StatusCode);
        Assert.StartsWith("GET\n", own.Content.ReadAsStringAsync().Result);

        var head = page.SendAsync(new HttpRequestMessage(HttpMethod.Head, Through("http://media.example/big"))).Result;
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        Assert.Equal(200L << 20, head.Content.Headers.ContentLength);
    }

    [Fact]
    public void RefusedTargetsAndPreflights()
    {
        using var page = app.Page();
        foreach (var refused in new[] { "http://net.modernplayer.example/?u=http%3A%2F%2Ftv.modernplayer.example%2Fx",
                                        "http://net.modernplayer.example/?u=file%3A%2F%2F%2Fetc%2Fpasswd",
                                        Through("http://localhost/x"), Through("http://192.168.1.10/x"), Through("http://[fd00::1]/x"),
                                        "http://tv.modernplayer.example/__net" })
        {
            var r = page.GetAsync(refused).Result;
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Equal("refused", Header(r, "X-MP-Net"));
        }
        var preflight = page.SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://net.modernplayer.example/?u=x")).Result;
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Contains("POST", Header(preflight, "Access-Control-Allow-Methods"));
    }

    [Fact]
    public void RedirectsKeepSecretsOnlyWithinTheOrigin()
    {
        using var server = Server();
        using var page = app.Page();
        string Redirected(string path, HttpMethod method)
        {
            var ask = new HttpRequestMessage(method, Through("http://media.example/" + path));
            ask.Headers.TryAddWithoutValidation("Authorization", "Bearer one");
            ask.Headers.TryAddWithoutValidation("X-Api-Key", "two");
            ask.Headers.TryAddWithoutValidation("X-Plain", "three");
            if (method == HttpMethod.Post) ask.Content = new StringContent("body");
            var r = page.SendAsync(ask).Result;
            Assert.Equal("1", Header(r, "X-MP-Redirected"));
            return r.Content.ReadAsStringAsync().Result;
        }

        var same = Redirected("same", HttpMethod.Get);
        Assert.Contains("Authorization: Bearer one", same);
        Assert.Contains("X-Api-Key: two", same);
        var cross = Redirected("cross", HttpMethod.Get);
        Assert.DoesNotContain("Authorization", cross);
        Assert.DoesNotContain("X-Api-Key", cross);
        Assert.Contains("X-Plain: three", cross);
        Assert.StartsWith("GET\n", Redirected("see-other", HttpMethod.Post));

        var inside = page.GetAsync(Through("http://media.example/inside")).Result;
        Assert.Equal(HttpStatusCode.BadGateway, inside.StatusCode);
        Assert.Equal("refused", Header(inside, "X-MP-Net"));
    }

    [Fact]
    public void ANavigationEndsAWaitingRequest()
    {
        using var server = Server();
        using var page = app.Page();
        var waiting = page.GetAsync(Through("http://media.example/slow"));
        Thread.Sleep(1000);
        app.Navigate("http://tv.modernplayer.example/index.html");
        var r = waiting.Result;
        Assert.Equal(HttpStatusCode.GatewayTimeout, r.StatusCode);
        Assert.Equal("timeout", Header(r, "X-MP-Net"));
    }
}
