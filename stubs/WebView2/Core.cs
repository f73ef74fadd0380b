// A stand-in for Microsoft's WebView2 browser (package Microsoft.Web.WebView2), which these machines
// lack; the build uses it on every OS but Windows. It renders nothing and runs no script. It holds only
// the members ModernPlayer calls, with the real package's signatures, so the same code builds against
// both. With --remote-debugging-port=N among the environment's AdditionalBrowserArguments it listens on
// 127.0.0.1:N, so that whoever plays the page's part can drive it (README: "The WebView2 stand-in").
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All, Other }

public enum CoreWebView2WebResourceRequestSourceKinds { All }

public enum CoreWebView2HostResourceAccessKind { Allow }

public class CoreWebView2EnvironmentOptions
{
    public string? AdditionalBrowserArguments { get; set; }
}

public class CoreWebView2Environment
{
    internal CoreWebView2EnvironmentOptions? Options;

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder,
                                                            CoreWebView2EnvironmentOptions? options)
        => Task.FromResult(new CoreWebView2Environment { Options = options });

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? Content, int StatusCode, string ReasonPhrase, string Headers)
        => new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, Headers = Headers };
}

public class CoreWebView2WebResourceResponse
{
    internal Stream? Content;
    internal int StatusCode;
    internal string ReasonPhrase = "", Headers = "";
}

public class CoreWebView2HttpRequestHeaders : IEnumerable<KeyValuePair<string, string>>
{
    internal readonly List<KeyValuePair<string, string>> All = new();
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => All.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CoreWebView2WebResourceRequest
{
    public string Method { get; internal set; } = "GET";
    public string Uri { get; internal set; } = "";
    public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    public Stream? Content { get; internal set; }
}

public class CoreWebView2Deferral
{
    internal readonly TaskCompletionSource<bool> Done = new();
    public void Complete() => Done.TrySetResult(true);
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2Deferral? Deferral;
    public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
    public CoreWebView2WebResourceContext ResourceContext => CoreWebView2WebResourceContext.Other;
    public CoreWebView2WebResourceResponse? Response { get; set; }
    public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string WebMessageAsJson { get; internal set; } = "";
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs { }

public class CoreWebView2
{
    readonly SynchronizationContext ui;
    readonly List<Regex> filters = new();
    readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentQueue<string> posted = new();

    public CoreWebView2Environment Environment { get; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    internal CoreWebView2(CoreWebView2Environment environment)
    {
        Environment = environment;
        ui = SynchronizationContext.Current ?? new SynchronizationContext();
        var port = Regex.Match(environment.Options?.AdditionalBrowserArguments ?? "", @"--remote-debugging-port=(\d+)");
        if (!port.Success) return;
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(port.Groups[1].Value));
        listener.Start();
        new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); Task.Run(() => Serve(c)); } })
            { IsBackground = true, Name = "webview2-stand-in" }.Start();
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
    {
        lock (filters) filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext,
                                              CoreWebView2WebResourceRequestSourceKinds RequestSourceKinds)
        => AddWebResourceRequestedFilter(uri, ResourceContext);

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => folders[hostName] = folderPath;

    /// <summary>Raises NavigationStarting, as a browser does; nothing is loaded or shown.</summary>
    public void Navigate(string uri) => NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());

    public void PostWebMessageAsJson(string webMessageAsJson) => posted.Enqueue(webMessageAsJson);

    void Serve(TcpClient client)
    {
        using (client)
        using (var net = client.GetStream())
        {
            try
            {
                var first = Line(net).Split(' ');
                var request = new CoreWebView2WebResourceRequest { Method = first[0], Uri = first[1] };
                for (var line = Line(net); line.Length > 0; line = Line(net))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0) request.Headers.All.Add(new(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
                var length = request.Headers.FirstOrDefault(h => h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Value;
                var body = new byte[length is null ? 0 : int.Parse(length)];
                for (int at = 0, n; at < body.Length; at += n)
                    if ((n = net.Read(body, at, body.Length - at)) == 0) throw new EndOfStreamException();
                if (body.Length > 0) request.Content = new MemoryStream(body);
                var answer = request.Uri.StartsWith("/", StringComparison.Ordinal) ? Control(request, body) : Page(request);
                Write(net, answer);
            }
            catch (Exception e) when (e is IOException or FormatException or IndexOutOfRangeException) { }
        }
    }

    /// <summary>The port's own requests, from whoever plays the page's part.</summary>
    CoreWebView2WebResourceResponse Control(CoreWebView2WebResourceRequest request, byte[] body)
    {
        var text = Encoding.UTF8.GetString(body);
        switch (request.Method + " " + request.Uri)
        {
            case "POST /message":
                OnUi(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = text }));
                return Answer(204, "No Content", null);
            case "GET /messages":
                var lines = new StringBuilder();
                while (posted.TryDequeue(out var json)) lines.Append(json).Append('\n');
                return Answer(200, "OK", "application/json", lines.ToString());
            case "POST /navigate":
                OnUi(() => Navigate(text.Trim()));
                return Answer(204, "No Content", null);
            default:
                return Answer(404, "Not Found", null);
        }
    }

    /// <summary>A request in proxy form: one the page itself makes.</summary>
    CoreWebView2WebResourceResponse Page(CoreWebView2WebResourceRequest request)
    {
        bool caught;
        lock (filters) caught = filters.Exists(f => f.IsMatch(request.Uri));
        if (caught)
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = request };
            var raised = new TaskCompletionSource<bool>();
            OnUi(() => { try { WebResourceRequested?.Invoke(this, e); } finally { raised.SetResult(true); } });
            raised.Task.Wait();
            e.Deferral?.Done.Task.Wait();
            if (e.Response != null) return e.Response;
        }
        var uri = new Uri(request.Uri);
        if (!folders.TryGetValue(uri.Host, out var folder)) return Answer(502, "Bad Gateway", null);
        var file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
        return File.Exists(file)
            ? Answer(200, "OK", file.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "text/html" : "application/octet-stream", File.ReadAllBytes(file))
            : Answer(404, "Not Found", null);
    }

    /// <summary>Runs on the window's thread; what a handler throws reaches the window's ThreadException, as from the browser.</summary>
    void OnUi(Action raise) => ui.Post(_ => { try { raise(); } catch (Exception e) { System.Windows.Forms.Application.OnThreadException(e); } }, null);

    static CoreWebView2WebResourceResponse Answer(int status, string reason, string? type, object? body = null)
    {
        var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? "");
        return new() { StatusCode = status, ReasonPhrase = reason, Content = new MemoryStream(bytes),
                       Headers = (type is null ? "" : "Content-Type: " + type + "\r\n") + "Content-Length: " + bytes.Length };
    }

    static void Write(Stream net, CoreWebView2WebResourceResponse r)
    {
        var head = $"HTTP/1.1 {r.StatusCode} {r.ReasonPhrase}\r\n{r.Headers}\r\nConnection: close\r\n\r\n";
        var bytes = Encoding.UTF8.GetBytes(head);
        net.Write(bytes, 0, bytes.Length);
        r.Content?.CopyTo(net);
        net.Flush();
    }

    static string Line(Stream net)
    {
        var line = new List<byte>();
        for (int b; (b = net.ReadByte()) != '\n'; line.Add((byte)b))
            if (b < 0) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }
}
