using Microsoft.Web.WebView2.Core;

namespace ModernPlayer;

/// <summary>
/// A network channel through which the page asks the host to fetch a
/// URL on its behalf.
///
/// Requests to the bridge path on the page's host, and everything on
/// the bridge's own host, are intercepted through WebResourceRequested.
/// The target URL arrives in the "u" query parameter; the host fetches
/// it, follows a limited number of redirects itself, and hands the
/// response back with its length announced.
///
/// Limits:
///   - a ceiling on a single response and on all responses held at once
///   - a fixed number of requests in flight and waiting
///   - a deadline per request, cancelled early when the page goes away
/// </summary>
internal static class NetBridge
{
    /// <summary>The path the page calls; narrow on purpose, so this
    /// cannot be mistaken for a general proxy.</summary>
    internal const string Path = "/__net";
    internal const string Address = "http://" + OwnHost + Path;

    /// <summary>The bridge's own host; every request to it is answered here.</summary>
    internal const string OwnHost = "net.modernplayer.example";

    /// <summary>Largest single response.</summary>
    private const long MaxBytes = 96L * 1024 * 1024;

    /// <summary>Redirects followed before giving up.</summary>
    private const int MaxHops = 8;

    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(120);

    /// <summary>Largest request body forwarded.</summary>
    private const int MaxUpload = 1024 * 1024;

    /// <summary>Requests answered at once.</summary>
    private const int MaxAtOnce = 12;

    /// <summary>
    /// Requests allowed to wait for a seat. Past this the answer is
    /// immediate: Busy.
    /// </summary>
    private const int MaxWaiting = 24;

    private static readonly SemaphoreSlim Seats = new(MaxAtOnce, MaxAtOnce);
    private static int waiting;

    /// <summary>
    /// Response bytes currently held in memory across all requests.
    /// </summary>
    private const long MaxHeld = 192L * 1024 * 1024;
    private static long held;

    /// <summary>
    /// Cancelled when the page goes away, so its requests stop.
    /// </summary>
    private static CancellationTokenSource page = new();

    /// <summary>Called when a new address loads, so leftovers stop.</summary>
    internal static void PageGone()
    {
        // The new source is swapped in before the old one is cancelled, so requests starting
        // afterwards link to the fresh token.
        var old = Interlocked.Exchange(ref page, new CancellationTokenSource());
        try { old.Cancel(); } catch { }
    }

    /// <summary>
    /// Redirects are followed by hand, so every hop passes Allowed and the header rules. No cookie
    /// jar is kept across pages or targets.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect        = false,
        AutomaticDecompression   = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        UseCookies               = false,
        MaxConnectionsPerServer  = 8,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,   // governed per request below
    };

    /// <summary>
    /// Request headers that must not travel (they describe the client
    /// or the connection, or carry its credentials).
    /// </summary>
    private static readonly HashSet<string> Dropped = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Origin", "Referer", "Cookie", "Connection", "Content-Length",
        "Accept-Encoding", "Upgrade-Insecure-Requests", "Proxy-Authorization",
        "Transfer-Encoding", "Expect", "TE", "Keep-Alive",
    };

    /// <summary>Set by <see cref="Attach"/>. When on, each intercepted request is
    /// appended to a local trace file.</summary>
    internal static bool Trace;

    private static void Say(string what)
    {
        if (!Trace) return;
        try
        {
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(
                             Environment.SpecialFolder.LocalApplicationData), "ModernPlayer");
            Directory.CreateDirectory(dir);
            File.AppendAllText(System.IO.Path.Combine(dir, "net.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {what}\n");
        }
        catch { /* diagnostics must never become the failure being diagnosed */ }
    }

    internal static void Attach(CoreWebView2 core, string host, bool trace)
    {
        Trace = trace;
        Say("attach");
        // Ask for requests from every source (documents and workers); a runtime
        // that does not know source kinds gets the plain filters instead.
        try
        {
            core.AddWebResourceRequestedFilter("http://" + host + Path + "*",
                                               CoreWebView2WebResourceContext.All,
                                               CoreWebView2WebResourceRequestSourceKinds.All);
            core.AddWebResourceRequestedFilter("http://" + OwnHost + "/*",
                                               CoreWebView2WebResourceContext.All,
                                               CoreWebView2WebResourceRequestSourceKinds.All);
            Say("filters with source kinds");
        }
        catch (Exception ex)
        {
            // If the plain overloads throw too, Attach throws.
            Say("source kinds refused: " + ex.GetType().Name + " " + ex.Message);
            core.AddWebResourceRequestedFilter("http://" + host + Path + "*",
                                               CoreWebView2WebResourceContext.All);
            core.AddWebResourceRequestedFilter("http://" + OwnHost + "/*",
                                               CoreWebView2WebResourceContext.All);
        }

        // Tracing raises every request, but Answer sets no response for non-bridge ones, so they
        // load normally.
        if (trace)
            core.AddWebResourceRequestedFilter("*",
                                               CoreWebView2WebResourceContext.All);

        core.WebResourceRequested += async (_, e) =>
        {
            // The query is cut off so the target in "u" is never written to the trace.
            Say($"{e.Request.Method} {e.ResourceContext} {e.Request.Uri.Split('?')[0]}");
            // An exception escaping an async event handler would be rethrown with no caller to
            // catch it.
            try { await Answer(core, host, e); }
            catch (Exception ex) { Program.Note(ex); }
        };
    }

    /// <summary>
    /// Checks a destination by literal form, before the hostname is ever
    /// resolved: only absolute http and https URLs, never the page's own
    /// host, never a file or UNC path, never a loopback, private-network,
    /// link-local or unspecified address.
    /// </summary>
    internal static bool Allowed(string raw, string host, out Uri? url)
    {
        url = null;
        // Surrounding whitespace is trimmed before parsing.
        if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var target))
            return false;

        if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)
            return false;

        if (string.Equals(target.Host, host, StringComparison.OrdinalIgnoreCase)
            || target.IsFile || target.IsUnc || Inside(target))
            return false;

        url = target;
        return true;
    }

    private static bool Inside(Uri target)
    {
        // Uri.IsLoopback covers "localhost" as well as 127.x and ::1.
        if (target.IsLoopback) return true;
        // Only literal addresses are examined; any hostname other than localhost passes here.
        if (!System.Net.IPAddress.TryParse(target.DnsSafeHost, out var ip)) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        var b = ip.GetAddressBytes();
        // IPv4 ranges caught: 0/8, 10/8, 169.254/16, 192.168/16 and 172.16/12, where the mask
        // keeps 16 to 31 (172.31 gives 31 & 0xF0 = 16, 172.32 gives 32). IPv6 ranges caught: ::,
        // fe80::/10, fec0::/10 and fc00::/7, whose 0xFE mask covers both fc and fd.
        return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            ? b[0] is 0 or 10 || (b[0] == 169 && b[1] == 254) || (b[0] == 172 && (b[1] & 0xF0) == 16)
              || (b[0] == 192 && b[1] == 168)
            : ip.Equals(System.Net.IPAddress.IPv6Any) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
    }

    /// <summary>
    /// This returns the first exact-case match, or null. A "+" becomes a space before unescaping,
    /// so a literal plus must arrive as %2B. A part with no "=" is skipped.
    /// </summary>
    private static string? Query(string query, string name)
    {
        foreach (var part in query.TrimStart('?').Split('&'))
        {
            var i = part.IndexOf('=');
            if (i > 0 && part[..i] == name)
                return Uri.UnescapeDataString(part[(i + 1)..].Replace('+', ' '));
        }
        return null;
    }

    /// <summary>
    /// Names are matched by substring, so "X-Api-Key" and even "Monkey" count as secret.
    /// </summary>
    private static bool Secret(string name) =>
        name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
        || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool SameOrigin(Uri a, Uri b) =>
        a.Scheme == b.Scheme
        && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
        && a.Port == b.Port;

    /// <summary>The one place the transport may say NO. <paramref name="word"/> is the whole diagnostic.</summary>
    private static CoreWebView2WebResourceResponse Failure(CoreWebView2Environment env,
                                                           int status, string word, string cors = "")
        => env.CreateWebResourceResponse(null, status, word,
            "Content-Type: text/plain\r\nCache-Control: no-store\r\n" +
            "X-MP-Net: " + word.ToLowerInvariant() + cors);

    private static async Task Answer(CoreWebView2 core, string host, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // An unparseable URI gets no response, so the request proceeds as if never intercepted.
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var incoming)) return;
        bool ownHost = string.Equals(incoming.Host, OwnHost, StringComparison.OrdinalIgnoreCase);
        // The path must match exactly; "/__net/x" or "/__netx" on the page's host pass through
        // untouched, although the filter pattern also raises them.
        if (!ownHost
            && !(string.Equals(incoming.Host, host, StringComparison.OrdinalIgnoreCase)
                 && incoming.AbsolutePath == Path))
            return;

        // Requests to the bridge's own host are cross-origin for the page, so
        // every answer to them says the page's origin may read it.
        var env = core.Environment;
        // The cors text starts with CRLF and every header block here ends without one, so it can
        // be appended as the last lines.
        string cors = ownHost
            ? "\r\nAccess-Control-Allow-Origin: http://" + host
              + "\r\nAccess-Control-Expose-Headers: X-MP-Url, X-MP-Redirected, X-MP-Net, Content-Length"
              + "\r\nVary: Origin"
            : "";

        // A preflight is answered without checking the target and without taking a seat.
        if (ownHost && string.Equals(e.Request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            e.Response = env.CreateWebResourceResponse(null, 204, "No Content",
                "Access-Control-Allow-Origin: http://" + host
                + "\r\nAccess-Control-Allow-Methods: GET, HEAD, POST, PUT, DELETE, OPTIONS"
                + "\r\nAccess-Control-Allow-Headers: *, Authorization, Content-Type"
                + "\r\nAccess-Control-Max-Age: 600");
            return;
        }

        // A refused target is answered synchronously, before any deferral or seat is taken.
        if (!Allowed(Query(incoming.Query, "u") ?? "", host, out var target))
        {
            e.Response = Failure(env, 400, "Refused", cors);
            return;
        }

        // The renderer waits until Complete(), not until this method returns.
        var deferral = e.GetDeferral();
        // This links to whichever page token is current now. The deadline covers the seat wait,
        // upload, every hop and the body read.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(page.Token);
        cts.CancelAfter(Deadline);

        bool seated = false;
        MemoryStream? whole = null;   // declared here, so the finally can
        long counted = 0;             // release what was taken

        try
        {

        // At most this many requests at once; the rest wait, up to a limit.
        if (Interlocked.Increment(ref waiting) > MaxWaiting)
        {
            // The refused request gives its waiting slot back at once. With 12 seated and 24
            // waiting, the 37th request gets Busy.
            Interlocked.Decrement(ref waiting);
            e.Response = Failure(env, 503, "Busy", cors);
            return;
        }
        // The wait for a seat lasts up to 30 s. Cancellation here lands in the 504 catch, and
        // waiting drops either way.
        try { seated = await Seats.WaitAsync(TimeSpan.FromSeconds(30), cts.Token); }
        finally { Interlocked.Decrement(ref waiting); }
        if (!seated)
        {
            e.Response = Failure(env, 503, "Busy", cors);
            return;
        }

        // A null method is treated as GET.
        var method = (e.Request.Method ?? "GET").ToUpperInvariant();
        byte[]? body = null;
        string? bodyType = null;
        var headers = new List<KeyValuePair<string, string>>();
        foreach (var h in e.Request.Headers)
        {
            // Sec-* headers describe the renderer, not the question.
            if (Dropped.Contains(h.Key) || h.Key.StartsWith("Sec-", StringComparison.OrdinalIgnoreCase)) continue;
            // The content type travels with the body, not with the request headers.
            if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                bodyType = h.Value;
                continue;
            }
            headers.Add(new(h.Key, h.Value));
        }

        // A body on GET or HEAD is never forwarded.
        if (method != "GET" && method != "HEAD" && e.Request.Content is not null)
        {
            using var up = new MemoryStream();
            var buf = new byte[16 * 1024];
            int n;
            while ((n = await e.Request.Content.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0)
            {
                // This is checked before writing, so a body of exactly MaxUpload bytes still
                // passes.
                if (up.Length + n > MaxUpload)
                {
                    e.Response = Failure(env, 413, "Too-Big", cors);
                    return;
                }
                up.Write(buf, 0, n);
            }
            body = up.ToArray();
        }

        var first = target;
        bool redirected = false;
        HttpResponseMessage res;
        int hop = 0;
        while (true)
        {
            // A new message is built for each hop because an HttpRequestMessage cannot be sent
            // twice.
            using var ask = new HttpRequestMessage(new HttpMethod(method), target);
            // This compares against the first URL, not the previous hop, so secret-looking headers
            // reach only the origin the page asked for.
            bool crossed = !SameOrigin(first, target);
            foreach (var h in headers)
                if (!(Secret(h.Key) && crossed))
                    ask.Headers.TryAddWithoutValidation(h.Key, h.Value);

            if (body is not null)
            {
                ask.Content = new ByteArrayContent(body);
                if (bodyType is not null)
                    ask.Content.Headers.TryAddWithoutValidation("Content-Type", bodyType);
            }

            // Only headers are awaited here; the body is read below under the ceilings.
            res = await Http.SendAsync(ask, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            int code = (int)res.StatusCode;
            // A 304, or a 3xx without Location, goes back to the page as it is.
            if (code < 300 || code > 399 || code == 304 || res.Headers.Location is null) break;

            // A relative Location is resolved against the current hop.
            var next = res.Headers.Location.IsAbsoluteUri ? res.Headers.Location : new Uri(target, res.Headers.Location);
            // The response is disposed before the checks, so a refused hop does not hold its
            // connection.
            res.Dispose();
            // Hop counts redirects, so the eighth redirect is refused and at most seven are
            // followed. Every hop is checked again by Allowed.
            if (++hop >= MaxHops || !Allowed(next.ToString(), host, out var goal))
            {
                e.Response = Failure(env, 502, "Refused", cors);
                return;
            }
            // HTTPS -> HTTP is refused while credentials are among the headers.
            if (target.Scheme == Uri.UriSchemeHttps && goal.Scheme == Uri.UriSchemeHttp
                && headers.Exists(h => Secret(h.Key)))
            {
                e.Response = Failure(env, 502, "Refused", cors);
                return;
            }
            target = goal;
            redirected = true;
            // 303, and 301/302 on POST, become GET, which is what every browser does.
            if (code == 303 || ((code == 301 || code == 302) && method == "POST"))
            {
                method = "GET";
                body = null;
            }
        }

        using (res)
        {
            // The body is read whole, so its length can be announced to the
            // renderer; the ceilings hold while it is read. HEAD reads none
            // and announces the server's length.
            if (method != "HEAD" && res.Content.Headers.ContentLength > MaxBytes)
            {
                // This applies only when the server announced a length; an unknown length is
                // caught while reading.
                e.Response = Failure(env, 413, "Too-Big", cors);
                return;
            }

            // A stream is created even for HEAD, so the response always has a body object.
            whole = new MemoryStream();
            if (method != "HEAD")
            {
                using var from = await res.Content.ReadAsStreamAsync();
                var chunk = new byte[80 * 1024];
                int n;
                while ((n = await from.ReadAsync(chunk, 0, chunk.Length, cts.Token)) > 0)
                {
                    // The per-response ceiling is checked before the shared one, so held is never
                    // raised for bytes that would be refused anyway.
                    if (whole.Length + n > MaxBytes)
                    {
                        e.Response = Failure(env, 413, "Too-Big", cors);
                        return;
                    }
                    // The shared counter is raised first and rolled back on overshoot. On every
                    // path, counted goes back to held in the finally, including after the stream
                    // is handed over.
                    if (Interlocked.Add(ref held, n) > MaxHeld)
                    {
                        Interlocked.Add(ref held, -n);
                        e.Response = Failure(env, 503, "Busy", cors);
                        return;
                    }
                    counted += n;
                    whole.Write(chunk, 0, n);
                }
            }
            whole.Position = 0;

            var hdr = new System.Text.StringBuilder();
            var ct = res.Content.Headers.ContentType?.ToString();
            if (!string.IsNullOrEmpty(ct))
                hdr.Append("Content-Type: ").Append(ct).Append("\r\n");
            // For HEAD the server's length is announced, or 0 when it gave none.
            hdr.Append("Content-Length: ").Append(method == "HEAD" ? res.Content.Headers.ContentLength ?? 0 : whole.Length).Append("\r\n");
            hdr.Append("Cache-Control: no-store\r\n");
            // The URL is escaped so it cannot add lines to the header block.
            hdr.Append("X-MP-Url: ").Append(Uri.EscapeDataString(target.AbsoluteUri)).Append("\r\n");
            hdr.Append("X-MP-Redirected: ").Append(redirected ? "1" : "0").Append(cors);

            // HTTP/2 carries no reason phrase, so a name such as "NotFound" is used instead.
            string reason = string.IsNullOrEmpty(res.ReasonPhrase)
                ? res.StatusCode.ToString() : res.ReasonPhrase;

            // Ownership of `whole` passes to the response here.
            e.Response = env.CreateWebResourceResponse(whole, (int)res.StatusCode, reason, hdr.ToString());
            // Setting whole to null keeps the finally from disposing the stream the response now
            // owns.
            whole = null;
        }
        }
        catch (OperationCanceledException)
        {
            // By CancelAfter or the page going away.
            e.Response = Failure(env, 504, "Timeout", cors);
        }
        catch (HttpRequestException)
        {
            // This covers DNS failure, refused connections and TLS errors.
            e.Response = Failure(env, 502, "Unreachable", cors);
        }
        catch (Exception ex)
        {
            Program.Note(ex);
            e.Response = Failure(env, 502, "Unreachable", cors);
        }
        finally
        {
            // Every return and the success path alike.
            Interlocked.Add(ref held, -counted);
            whole?.Dispose();             // still ours only if it was not handed over
            // Release happens only when a seat was taken, so a failed or cancelled wait never adds
            // a seat.
            if (seated) Seats.Release();
            // This must run on every path, or the renderer waits for an answer that never comes.
            deferral.Complete();
        }
    }
}
