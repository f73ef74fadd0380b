/*
 * Runs LibVLC on its own background thread, fed by a queue. The window's thread passes each JSON
 * message to Handle, which reads its values and queues work through Engine. Loop runs those jobs
 * one at a time, so the player, the media and the turn and ready state are used from that thread.
 * Each LibVLC event records the turn that was playing when it fired and goes back on the queue,
 * and replies reach the page through Send on the window's thread. A plugin list, checked against a
 * stamp of the current build, lets later starts skip the plugin scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using LibVLCSharp.Shared;

namespace ModernPlayer;

/// <summary>LibVLC on its own thread — create, play, report. Seeking, text and pictures are left to the web page.</summary>
public sealed class PlayerHost
{
    /// <summary>
    /// URL schemes that Playable accepts, compared without regard to case; anything else is
    /// reported as an invalid URI.
    /// </summary>
    static readonly HashSet<string> Schemes = new(StringComparer.OrdinalIgnoreCase)
        { "http", "https", "rtmp", "rtmps", "rtsp", "rtp", "udp" };

    readonly VideoForm form;
    readonly Action<object> post;
    /// <summary>
    /// Jobs for the vlc thread, run strictly in the order they were added.
    /// </summary>
    readonly BlockingCollection<Action> work = new();
    /// <summary>
    /// Created on the vlc thread by Ensure; media is the item now open, disposed before it is
    /// replaced and on stop.
    /// </summary>
    LibVLC? vlc; MediaPlayer? mp; Media? media;
    /// <summary>
    /// Native handle of the picture control, read on the window's thread and handed to jobs by
    /// value.
    /// </summary>
    nint picture = IntPtr.Zero;
    /// <summary>
    /// Turn of the item being played, -1 when none; volatile because LibVLC callbacks read it on
    /// their own threads to tag each event.
    /// </summary>
    volatile int playingTurn = -1;
    /// <summary>
    /// ready is set once per turn when the first picture, or for audio only the first time, is
    /// reported; askedTurn is the newest turn the page asked for, -1 after a stop.
    /// </summary>
    bool ready; int askedTurn = -1;
    long lastTimeSent;
    /// <summary>
    /// Last level and mute from the page, applied again by Loud each time playback starts.
    /// </summary>
    int volume = 100; bool muted;
    /// <summary>
    /// Set when creating LibVLC failed, so Ensure gives up at once and every later open fails.
    /// </summary>
    bool broken;
    readonly string? logPath;

    public PlayerHost(VideoForm form, Action<object> post, bool log)
    {
        this.form = form; this.post = post;
        if (log)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModernPlayer");
            Directory.CreateDirectory(folder);
            logPath = Path.Combine(folder, "vlc.log");
            // Each host made with logging on starts the log afresh with a header line; a failed
            // write is ignored.
            try { File.WriteAllText(logPath, $"== {DateTime.Now:O}\n"); } catch { }
        }
        new Thread(Loop) { IsBackground = true, Name = "vlc" }.Start();
    }

    /// <summary>
    /// Blocks for jobs for the life of the host; a job that throws is written to the crash log and
    /// the loop goes on.
    /// </summary>
    void Loop()
    {
        foreach (var job in work.GetConsumingEnumerable())
            try { job(); }
            catch (Exception e) { Program.Note(e); }
    }

    void Engine(Action job) => work.Add(job);

    /// <summary>
    /// Posts to the window's thread without waiting; once the window's handle is gone BeginInvoke
    /// throws and the message is dropped.
    /// </summary>
    void Send(object message)
    {
        try { form.BeginInvoke(() => post(message)); } catch { /* window is closing */ }
    }

    /// <summary>Make VLC's libraries before the first file, so the first picture does not wait for them.</summary>
    public void Warm()
    {
        // The handle is read on the calling thread and captured, so the job never touches the
        // control.
        if (picture == IntPtr.Zero) picture = form.Picture.Handle;
        var hwnd = picture;
        Engine(() =>
        {
            var t = Stopwatch.StartNew();
            // Creates LibVLC and the player ahead of time, so the first Open finds mp set and
            // skips that cost.
            Ensure(hwnd); Note($"warm {t.ElapsedMilliseconds} ms"); Program.Mark("vlc-warm");
        });
    }

    /// <summary>The folder VLC reads its plugins from — the one this arch shipped.</summary>
    static string PluginsDir => Path.Combine(AppContext.BaseDirectory, "libvlc",
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64", "plugins");

    // The list must be finished, not begun. 20 KB is a floor, not a size.
    const long ListMinBytes = 20 * 1024;

    /// <summary>
    /// True when plugins.dat exists and is at least ListMinBytes long; any I/O error counts as no
    /// list.
    /// </summary>
    static bool ListStands()
    {
        try
        {
            var list = new FileInfo(Path.Combine(PluginsDir, "plugins.dat"));
            return list.Exists && list.Length >= ListMinBytes;
        }
        catch { return false; }
    }

    /// <summary>Which build of this program the list was made for.</summary>
    static string BuildStamp
    {
        get
        {
            // The executable's last write time in ticks, so a new build no longer matches the
            // stored stamp; "?" if it cannot be read.
            try { return File.GetLastWriteTimeUtc(Path.Combine(AppContext.BaseDirectory, "ModernPlayer.exe")).Ticks.ToString(CultureInfo.InvariantCulture); }
            catch { return "?"; }
        }
    }

    /// <summary>Mark the list as being remade, and say whether it needs to be.</summary>
    static bool CacheWanted()
    {
        // False when there is no plugins folder, or the list stands and the note holds the current
        // stamp. Otherwise the note is emptied before the rebuild, so a process that dies
        // mid-rebuild leaves a mismatch and the next start rebuilds again. Errors give false,
        // meaning no rebuild.
        try
        {
            var dir = PluginsDir;
            if (!Directory.Exists(dir)) return false;
            var note = Path.Combine(dir, "plugins.mp");
            if (ListStands() && File.Exists(note) && File.ReadAllText(note) == BuildStamp) return false;
            File.WriteAllText(note, "");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Walk the flag back once the list is known to be real.</summary>
    static void CacheMade()
    {
        // With the stamp written, CacheWanted returns false on later starts as long as the list
        // still stands.
        try { File.WriteAllText(Path.Combine(PluginsDir, "plugins.mp"), BuildStamp); }
        catch { }
    }

    /// <summary>
    /// Make the plugin list without making a player — still with a VLC object, so that the
    /// modules are loaded before the list is written. Returns a process exit code.
    /// </summary>
    public static int BuildCache()
    {
        // Exit codes: 3 no plugins folder, 0 list in place, 4 nothing to rebuild yet the list is
        // short or missing, 2 rebuilt but still short, 1 on an exception.
        try
        {
            if (!Directory.Exists(PluginsDir)) return 3;
            if (!CacheWanted()) return ListStands() ? 0 : 4;
            Core.Initialize();
            // Creating and disposing a LibVLC with the reset flag writes the list; no player is
            // needed.
            using (new LibVLC("--reset-plugins-cache", "--quiet")) { }
            CacheMade();
            return ListStands() ? 0 : 2;
        }
        catch (Exception e) { Program.Note(e); return 1; }
    }

    // LibVLC does not keep Windows awake while it plays.
    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 1, ES_DISPLAY_REQUIRED = 2;
    bool awake;
    /// <summary>
    /// Runs on the window's thread, so the flag and the execution state, which Windows keeps per
    /// thread, both live there; a repeat of the same value does nothing. Off keeps only
    /// ES_CONTINUOUS, which clears the system and display requirements.
    /// </summary>
    void Awake(bool on)
    {
        try
        {
            form.BeginInvoke(() =>
            {
                if (awake == on) return;
                awake = on;
                SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);
            });
        }
        catch { }
    }

    /// <summary>
    /// Same steps as the stop message: forget the asked turn, hide the picture, allow sleep, queue
    /// Stop.
    /// </summary>
    public void Halt()
    {
        askedTurn = -1;
        form.Picture.Visible = false;
        Awake(false);
        Engine(Stop);
    }

    /// <summary>
    /// Values are read here, before queueing, so jobs capture only plain values; an unknown or
    /// missing op does nothing, and a missing turn, url, ms or id makes GetProperty throw to the
    /// caller.
    /// </summary>
    public void Handle(JsonElement m)
    {
        switch (m.TryGetProperty("op", out var op) ? op.GetString() : null)
        {
            case "open":
            {
                var turn = m.GetProperty("turn").GetInt32();
                var url = m.GetProperty("url").GetString() ?? "";
                var start = m.TryGetProperty("start", out var s) ? s.GetInt64() : 0;
                var caching = m.TryGetProperty("caching", out var c) ? c.GetInt32() : 1500;
                // Set before queueing, so an older open still waiting in the queue sees the newer
                // turn and returns.
                askedTurn = turn;
                if (picture == IntPtr.Zero) picture = form.Picture.Handle;
                // Read on the window's thread; the others read this afterwards.
                var hwnd = picture;
                Engine(() => Open(turn, url, start, caching, hwnd));
                break;
            }
            case "move":
            {
                if (m.TryGetProperty("rect", out var r))
                {
                    var rectangle = new Rectangle(r.GetProperty("x").GetInt32(), r.GetProperty("y").GetInt32(),
                        r.GetProperty("w").GetInt32(), r.GetProperty("h").GetInt32());
                    form.Picture.Bounds = rectangle;
                    // Shown only while a turn is asked for and the rectangle has area; a
                    // zero-sized rect hides it.
                    form.Picture.Visible = askedTurn >= 0 && rectangle.Width > 0 && rectangle.Height > 0;
                }
                // A missing or non-string ratio or crop gives null, which clears that setting on
                // the player.
                var ratio = m.TryGetProperty("ratio", out var ra) && ra.ValueKind == JsonValueKind.String ? ra.GetString() : null;
                var crop = m.TryGetProperty("crop", out var cr) && cr.ValueKind == JsonValueKind.String ? cr.GetString() : null;
                Engine(() => { if (mp != null) { mp.AspectRatio = ratio; mp.CropGeometry = crop; } });
                break;
            }
            case "stop":
                askedTurn = -1;
                form.Picture.Visible = false;
                Engine(Stop);
                break;
            case "pause":  Engine(() => mp?.SetPause(true)); break;
            case "resume": Engine(() => mp?.SetPause(false)); break;
            case "seek":
            {
                var ms = m.GetProperty("ms").GetInt64();
                // Ignored when nothing is open or the stream cannot seek.
                Engine(() => { if (mp != null && mp.IsSeekable) mp.Time = ms; });
                break;
            }
            case "audio":
            {
                var id = m.GetProperty("id").GetInt32();
                Engine(() => mp?.SetAudioTrack(id));
                break;
            }
            case "text":
            {
                var id = m.GetProperty("id").GetInt32();
                Engine(() => mp?.SetSpu(id));
                break;
            }
            case "stats":
                Engine(Stats);
                break;
            case "volume":
                // Clamped to 0–100: 150 becomes 100, -5 becomes 0, a missing level is 100; mute is
                // on only for a JSON true.
                volume = Math.Max(0, Math.Min(100, m.TryGetProperty("level", out var lv) ? lv.GetInt32() : 100));
                muted = m.TryGetProperty("mute", out var mu) && mu.ValueKind == JsonValueKind.True;
                Engine(Loud);
                break;
        }
    }

    /// <summary>
    /// Also run on every Playing event, so the stored level is set on each item that starts.
    /// </summary>
    void Loud()
    {
        if (mp is null) return;
        try { mp.Volume = volume; mp.Mute = muted; } catch (Exception e) { Program.Note(e); }
    }

    /// <summary>
    /// Makes LibVLC and the player once; true at once when mp exists, false at once after an
    /// earlier failure.
    /// </summary>
    bool Ensure(nint hwnd)
    {
        if (mp != null) return true;
        if (broken) return false;
        try
        {
            Core.Initialize();
            var args = new List<string> { "--no-osd", "--no-video-title-show", "--no-snapshot-preview",
                "--quiet", "--no-sub-autodetect-file", "--avcodec-hw=any", "--no-lua",
                // The web half counts and retries. These are the last resort, not the plan.
                "--http-reconnect" };
            if (logPath is null) args.Add("--no-stats");
            // CacheWanted clears the note, so it runs before LibVLC is made; with a standing list,
            // --no-plugins-scan uses it instead of scanning.
            var remake = CacheWanted();
            var listed = ListStands();
            if (remake) args.Add("--reset-plugins-cache");
            else if (listed) args.Add("--no-plugins-scan");
            try { vlc = new LibVLC(args.ToArray()); }
            catch (VLCException) when (!remake && listed)
            {
                // The list made for the installed plugins refused them. Rebuild and retry.
                args.Remove("--no-plugins-scan");
                vlc = new LibVLC(args.ToArray());
            }
            // The stamp is written only after LibVLC came up with the reset flag.
            if (remake) CacheMade();
            if (logPath != null)
            {
                var path = logPath;
                // Only warnings and errors are appended; a failed write is dropped.
                vlc.Log += (_, e) => { if (e.Level < LogLevel.Warning) return; try { File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {e.Level} {e.Module}: {e.Message}\n"); } catch { } };
            }
            mp = new MediaPlayer(vlc) { EnableHardwareDecoding = true, EnableKeyInput = false,
                                        EnableMouseInput = false };
            // Video is drawn into the picture control: an X window id on Linux, a window handle
            // elsewhere.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) mp.XWindow = (uint)hwnd; else mp.Hwnd = hwnd;
            // Each handler reads playingTurn as the event fires and queues the work, so Ready,
            // Clock, Failed and buffering drop reports for an item replaced since. Only an output
            // count above zero means a picture.
            mp.Vout += (_, e) => { var t = playingTurn; if (e.Count > 0) Engine(() => Ready(t)); };
            mp.TimeChanged += (_, e) => { var t = playingTurn; Engine(() => Clock(e.Time, t)); };
            // Sent only after ready, as on while the cache is under 100 percent.
            mp.Buffering += (_, e) => { var t = playingTurn; Engine(() => { if (ready && t == playingTurn) Send(new { kind = "player", m = "buffering", turn = t, on = e.Cache < 100f }); }); };
            mp.EncounteredError += (_, _) => { var t = playingTurn; Awake(false); Engine(() => Failed("PLAYER_ERROR_CONNECTION_FAILED", t)); };
            // Error and end both reach the page as failed; only the reason differs.
            mp.EndReached += (_, _) => { var t = playingTurn; Awake(false); Engine(() => Failed("ended", t)); };
            mp.Playing += (_, _) => { Awake(true); Engine(Loud); };
            mp.Paused  += (_, _) => Awake(false);
            mp.Stopped += (_, _) => Awake(false);
            return true;
        }
        catch (Exception e) { broken = true; Program.Note(e); return false; }
    }

    static bool Playable(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? u)
                                        && Schemes.Contains(u.Scheme) && !u.IsFile && !u.IsUnc;

    void Open(int turn, string url, long startMs, int caching, nint hwnd)
    {
        // Skips an open older than the newest turn asked for: with askedTurn 5, turn 3 returns
        // here.
        if (turn != askedTurn && askedTurn != -1 && turn < askedTurn) return;
        // playingTurn is set first because Failed drops any turn that is not playing.
        if (!Playable(url)) { playingTurn = turn; Failed("PLAYER_ERROR_INVALID_URI", turn); return; }
        if (!Ensure(hwnd)) { playingTurn = turn; Failed("PLAYER_ERROR_NOT_SUPPORTED_FORMAT", turn); return; }
        if (media != null) mp!.Stop();
        media?.Dispose();
        var opts = new List<string> { $":network-caching={caching}", $":file-caching={caching}", ":http-reconnect" };
        // Seconds with up to three decimals: 90500 ms becomes "90.5".
        if (startMs > 0) opts.Add(":start-time=" + (startMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture));
        media = new Media(vlc!, new Uri(url), opts.ToArray());
        // Resetting ready and the throttle lets the new turn report ready and its first time at
        // once.
        playingTurn = turn; ready = false; lastTimeSent = 0;
        // Aspect and crop of the previous item are cleared until the page sends a move.
        mp!.AspectRatio = null; mp.CropGeometry = null;
        Note($"open {turn} start {startMs} caching {caching}");
        // A refused Play is reported at once; otherwise ready, time or failed events follow.
        if (!mp.Play(media)) Failed("PLAYER_ERROR_CONNECTION_FAILED", turn);
    }

    /// <summary>
    /// With playingTurn at -1 every queued event handler drops its report.
    /// </summary>
    void Stop()
    {
        Note("stop"); playingTurn = -1; ready = false;
        if (mp != null && media != null) mp.Stop();
        media?.Dispose(); media = null;
    }

    void Stats()
    {
        // Nothing is sent while no item is open.
        if (media is null || playingTurn < 0) return;
        var s = media.Statistics;
        Send(new { kind = "player", m = "stats", turn = playingTurn,
                   decoded = s.DecodedVideo, shown = s.DisplayedPictures,
                   lost = s.LostPictures, dropped = s.DemuxCorrupted,
                   incoming = Math.Round(s.InputBitrate * 8000.0) });
    }

    /// <summary>
    /// Ready goes out once per turn, followed by the track lists; later calls are ignored.
    /// </summary>
    void Ready(int t)
    {
        if (t != playingTurn || ready || playingTurn < 0 || mp is null) return;
        ready = true;
        Note($"ready {playingTurn}");
        Send(new { kind = "player", m = "ready", turn = playingTurn });
        SendTracks();
    }

    void Clock(long ms, int t)
    {
        if (t != playingTurn || playingTurn < 0 || mp is null) return;
        if (!ready && ms > 0 && mp.VideoTrackCount <= 0) Ready(t);   // audio-only: there is no picture to wait for
        var now = Program.Clock.ElapsedMilliseconds;
        // At most one report per 450 ms: sent at 1000, an event at 1300 is dropped and one at 1460
        // is sent.
        if (now - lastTimeSent < 450) return;
        lastTimeSent = now;
        // A negative length from the player is sent as 0.
        Send(new { kind = "player", m = "time", turn = playingTurn, ms, length = Math.Max(0, mp.Length) });
    }

    void Note(string what)
    {
        if (logPath is null) return;
        try { File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} HOST {what}\n"); } catch { }
    }

    /// <summary>
    /// Always logged, but sent only when t is still the playing turn.
    /// </summary>
    void Failed(string why, int t)
    {
        Note($"failed {why} (turn {t}, now {playingTurn})");
        if (t != playingTurn || playingTurn < 0) return;
        Send(new { kind = "player", m = "failed", turn = playingTurn, why });
    }

    /// <summary>
    /// Languages from the media's tracks are matched by position to the player's descriptions,
    /// skipping ids below zero; an empty one falls back to the tag in the name. Audio entries carry
    /// the channel count as enum, empty when unknown; the selected audio and text tracks are added
    /// with data "{}".
    /// </summary>
    void SendTracks()
    {
        if (mp is null || media is null) return;
        // Track descriptions come in order; names, used only when a language tag is missing.
        var probed = new List<(string lang, uint ch)>();
        var subs = new List<string>();
        foreach (var t in media.Tracks)
        {
            if (t.TrackType == TrackType.Audio) probed.Add((t.Language ?? "", t.Data.Audio.Channels));
            else if (t.TrackType == TrackType.Text) subs.Add(t.Language ?? "");
        }
        var audio = new List<object>(); var video = new List<object>();
        int n = 0;
        foreach (var d in mp.AudioTrackDescription)
        {
            if (d.Id < 0) continue;
            var lang = n < probed.Count ? probed[n].lang : "";
            if (lang.Length == 0) lang = Bracket(d.Name);
            var ch = n < probed.Count ? probed[n].ch : 0u;
            audio.Add(new { id = d.Id, kind = "AUDIO",
                            data = JsonSerializer.Serialize(new { lang, @enum = ch > 0 ? ch.ToString(CultureInfo.InvariantCulture) : "" }) });
            n++;
        }
        n = 0;
        foreach (var d in mp.SpuDescription)
        {
            if (d.Id < 0) continue;
            var lang = n < subs.Count ? subs[n] : "";
            if (lang.Length == 0) lang = Bracket(d.Name);
            audio.Add(new { id = d.Id, kind = "TEXT", data = JsonSerializer.Serialize(new { lang }) });
            n++;
        }
        uint w = 0, h = 0;
        // Size of video output 0, sent only when the height is known.
        if (mp.Size(0, ref w, ref h) && h > 0)
            video.Add(new { id = 0, kind = "VIDEO", data = JsonSerializer.Serialize(new { width = w.ToString(CultureInfo.InvariantCulture), height = h.ToString(CultureInfo.InvariantCulture) }) });
        if (mp.AudioTrack >= 0) audio.Add(new { id = mp.AudioTrack, kind = "AUDIO", data = "{}" });
        if (mp.Spu >= 0) video.Add(new { id = mp.Spu, kind = "TEXT", data = "{}" });
        Send(new { kind = "player", m = "tracks", turn = playingTurn, audio, video });
    }

    /// <summary>
    /// Returns a two- or three-letter tag in square brackets: "Track 2 - [eng]" gives "eng", a name
    /// without one gives an empty string.
    /// </summary>
    static string Bracket(string? name)
    {
        var m = Regex.Match(name ?? "", @"\[([A-Za-z]{2,3})\]");
        return m.Success ? m.Groups[1].Value : "";
    }
}
