using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModernPlayer.Tests;

/// <summary>
/// The real ModernPlayer.exe under Mono on the test's display, with --mp-debug-port: the WebView2
/// stand-in's port plays the page's part. Its data folder is its own. Its requests to names go out through
/// http_proxy on 127.0.0.1:<see cref="Proxy"/>, where a test's server stands for every host; 127.0.0.1 is direct.
/// </summary>
public sealed class App : IDisposable
{
    public static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "ModernPlayer.exe");
    public readonly int Port = FreePort();
    public readonly int Proxy = FreePort();
    public readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mp-test-" + Guid.NewGuid())).FullName;
    readonly Process process;
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };
    readonly List<JsonElement> heard = new();

    public App() : this(new string[0]) { }

    internal App(params string[] args)
    {
        var start = new ProcessStartInfo("mono", $"\"{Exe}\" --mp-debug-port={Port} {string.Join(" ", args)}") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        start.EnvironmentVariables["http_proxy"] = $"http://127.0.0.1:{Proxy}";
        start.EnvironmentVariables["no_proxy"] = "127.0.0.1";
        process = Process.Start(start)!;
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
            try { Send("{}"); break; }
            catch (Exception) when (DateTime.UtcNow < until && !process.HasExited) { }
    }

    public void Send(string json) =>
        http.PostAsync($"http://127.0.0.1:{Port}/message", new StringContent(json)).Result.EnsureSuccessStatusCode();

    public void Navigate(string url) =>
        http.PostAsync($"http://127.0.0.1:{Port}/navigate", new StringContent(url)).Result.EnsureSuccessStatusCode();

    /// <summary>What the host posted to the page since the last call.</summary>
    public List<JsonElement> Take() =>
        http.GetStringAsync($"http://127.0.0.1:{Port}/messages").Result
            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonSerializer.Deserialize<JsonElement>(line)).ToList();

    /// <summary>The first message that the host has posted which matches.</summary>
    public JsonElement Wait(Func<JsonElement, bool> match, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100))
        {
            heard.AddRange(Take());
            var found = heard.FirstOrDefault(match);
            if (found.ValueKind != JsonValueKind.Undefined) { heard.Remove(found); return found; }
        }
        throw new TimeoutException("no such message; heard: " + string.Join(" ", heard));
    }

    public JsonElement Ask(string json, string kind)
    {
        Send(json);
        return Wait(m => m.GetProperty("kind").GetString() == kind);
    }

    /// <summary>A client whose requests go through the port in proxy form, as the page's own.</summary>
    public HttpClient Page() => new(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{Port}"), UseProxy = true, AllowAutoRedirect = false })
                                    { Timeout = TimeSpan.FromSeconds(60) };

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        Directory.Delete(Data, true);
    }
}

[CollectionDefinition("running")]
public sealed class Running : ICollectionFixture<App> { }

/// <summary>A small HTTP server on 127.0.0.1 that answers as the test tells it; on "http://*:N/" for every host.</summary>
public sealed class Local : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Url;

    public Local(Action<HttpListenerContext> answer) : this(answer, $"http://127.0.0.1:{App.FreePort()}/") { }

    public Local(Action<HttpListenerContext> answer, string prefix)
    {
        listener.Prefixes.Add(Url = prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                _ = Task.Run(() => { try { answer(c); c.Response.Close(); } catch (Exception) { } });
            }
        });
    }

    public void Dispose() => listener.Close();
}
