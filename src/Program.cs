/*
 * Starts the program in one of two ways. With --mp-vlc-cache it only writes the LibVLC plugin list
 * and exits with that code; otherwise it runs as a single instance. A second instance finds the
 * first by process name, restores and raises its window, and exits. The first logs crashes, parses
 * options, runs the video form and opens the UI form over it once the video form is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ModernPlayer;

public static class Program
{
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);
    [STAThread]
    public static int Main(string[] args)
    {
        // The whole life span of the program — since main() was entered, before any of its dependencies loaded.
        try { Marks.Add(new("before-main", (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds)); } catch { }
        // Checked before the mutex, so the list can be built while the player is running.
        if (Array.IndexOf(args, "--mp-vlc-cache") >= 0) return PlayerHost.BuildCache();
        // Held until Main returns; fresh is false when another process already owns it.
        using var once = new System.Threading.Mutex(true, "ModernPlayer.TvWeb.One", out bool fresh);
        if (!fresh) { BringBack(); return 0; }

        AppDomain.CurrentDomain.UnhandledException += (_, e) => Note(e.ExceptionObject as Exception);
        Application.ThreadException += (_, e) => Note(e.Exception);
        // Exceptions on the UI thread go to ThreadException and the crash log instead of ending
        // the program.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var options = Options.Parse(args);
        var video = new VideoForm(options);
        // The UI form is made only once the video window is on screen, and is owned by it.
        video.Shown += (_, _) =>
        {
            Mark("window");
            var ui = new UiForm(video, options);
            ui.Begin();
            ui.Show(video);
        };
        Application.Run(video);
        return 0;
    }

    static void BringBack()
    {
        try
        {
            foreach (var p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                // Skips this process and any without a main window; the first other one is brought
                // forward.
                if (p.Id == Process.GetCurrentProcess().Id || p.MainWindowHandle == IntPtr.Zero) continue;
                if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9);   // SW_RESTORE
                SetForegroundWindow(p.MainWindowHandle);
                break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Appends the exception to crash.log; a null exception or a failed write is ignored.
    /// </summary>
    internal static void Note(Exception? e)
    {
        if (e is null) return;
        try
        {
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModernPlayer");
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.AppendAllText(System.IO.Path.Combine(folder, "crash.log"), $"{DateTime.Now:O} {e}\n\n");
        }
        catch { }
    }
    internal static readonly Stopwatch Clock = Stopwatch.StartNew();
    internal static readonly List<KeyValuePair<string, long>> Marks = new();
    /// <summary>
    /// Locked because marks come from the vlc thread as well as the window's.
    /// </summary>
    internal static void Mark(string what) { lock (Marks) Marks.Add(new(what, Clock.ElapsedMilliseconds)); }
}

public sealed class Options
{
    public int DebugPort { get; private set; }
    public bool Red { get; private set; }
    public Size Window { get; private set; }

    /// <summary>
    /// Bad or out-of-range values are ignored, leaving port 0, Red false and an empty Window; the
    /// last valid one wins. --mp-debug-port=9222 gives 9222, 80 is refused; --mp-window=1280x720 is
    /// taken, 600x400 is not.
    /// </summary>
    public static Options Parse(string[] args)
    {
        var o = new Options();
        foreach (var a in args)
        {
            if (a.StartsWith("--mp-debug-port=", StringComparison.Ordinal)
                && int.TryParse(a.Substring(16), out var port) && port > 1024 && port < 65536) o.DebugPort = port;
            if (a == "--mp-red") o.Red = true;
            if (a.StartsWith("--mp-window=", StringComparison.Ordinal))
            {
                // 12 is the prefix length; the rest is split at x.
                var p = a[12..].Split('x');
                if (p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h) && w >= 640 && h >= 400)
                    o.Window = new Size(w, h);
            }
        }
        return o;
    }
}
