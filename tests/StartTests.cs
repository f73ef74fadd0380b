using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ModernPlayer.Tests;

[Collection("running")]
public class StartTests(App app)
{
    [Fact]
    public void TheMarksHoldTheStartUp()
    {
        var marks = app.Ask("""{"op":"marks"}""", "marks").GetProperty("marks").EnumerateArray()
                       .Select(m => m.GetProperty("what").GetString()).ToList();
        Assert.Contains("before-main", marks);
        Assert.Contains("window", marks);
    }

    [Fact]
    public void ThePageIsServedUnderItsHost()
    {
        using var page = app.Page();
        var text = page.GetStringAsync("http://tv.modernplayer.example/index.html").Result;
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "web", "index.html")), text);
    }

    [Fact]
    public void TheLogsAreWritten()
    {
        var folder = Path.Combine(app.Data, "ModernPlayer");
        // A message that the window cannot read throws on its thread: the crash log keeps it.
        app.Send("""{"op":"seal"}""");
        for (var until = DateTime.UtcNow.AddSeconds(10); !File.Exists(Path.Combine(folder, "crash.log")) && DateTime.UtcNow < until;) Thread.Sleep(100);
        Assert.Contains("KeyNotFoundException", File.ReadAllText(Path.Combine(folder, "crash.log")));
        // The debug port turns on VLC's log and the net bridge's trace.
        Assert.Contains("HOST warm", File.ReadAllText(Path.Combine(folder, "vlc.log")));
        Assert.Contains("attach", File.ReadAllText(Path.Combine(folder, "net.log")));
    }
}

public class OptionsTests
{
    [Fact]
    public void PortsAndWindowsOutsideTheirBoundsAreIgnored()
    {
        Assert.Equal(1025, Options.Parse(new[] { "--mp-debug-port=1025" }).DebugPort);
        Assert.Equal(0, Options.Parse(new[] { "--mp-debug-port=1024" }).DebugPort);
        Assert.Equal(0, Options.Parse(new[] { "--mp-debug-port=65536" }).DebugPort);
        Assert.Equal(0, Options.Parse(new[] { "--mp-debug-port=x" }).DebugPort);
        Assert.Equal(new System.Drawing.Size(640, 400), Options.Parse(new[] { "--mp-window=640x400" }).Window);
        Assert.True(Options.Parse(new[] { "--mp-window=639x400" }).Window.IsEmpty);
        Assert.True(Options.Parse(new[] { "--mp-window=800" }).Window.IsEmpty);
        Assert.True(Options.Parse(new[] { "--mp-red" }).Red);
        Assert.False(Options.Parse(new string[0]).Red);
    }
}

public class CacheTests
{
    static int Build()
    {
        using var run = Process.Start(new ProcessStartInfo("mono", $"\"{App.Exe}\" --mp-vlc-cache") { UseShellExecute = false })!;
        run.WaitForExit();
        return run.ExitCode;
    }

    [Fact]
    public void TheListIsBuiltOnlyWhereThePluginsFolderIs()
    {
        var arch = Path.Combine(AppContext.BaseDirectory, "libvlc",
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64");
        var plugins = Path.Combine(arch, "plugins");
        if (Directory.Exists(arch)) Directory.Delete(arch, true);
        Assert.Equal(3, Build());

        Directory.CreateDirectory(arch);
        var debian = Directory.GetDirectories("/usr/lib").Select(d => Path.Combine(d, "vlc", "plugins")).First(Directory.Exists);
        Process.Start("ln", $"-s {debian} {plugins}")!.WaitForExit();
        try
        {
            Assert.Equal(0, Build());
            // The list is stamped with this build of the program.
            Assert.Equal(File.GetLastWriteTimeUtc(App.Exe).Ticks.ToString(), File.ReadAllText(Path.Combine(plugins, "plugins.mp")));
        }
        finally { File.Delete(plugins); }
    }
}
