using System.Diagnostics;
using LaneOpen.App;
using LaneOpen.Core;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaneOpen.Tests;

public class AppTests
{
    /// <summary>
    /// A new folder on every call, so no two runs share preference or account files.
    /// </summary>
    internal static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    /// <summary>Runs the app as a user would, under Mono, with a home folder of its own unless one is given.</summary>
    internal static (int code, string output) RunApp(string args, string? home = null, bool display = false)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "LaneOpen.App.exe");
        // With a display, xvfb-run -a picks a free display number, so the icons can be drawn with
        // no screen attached.
        var start = new ProcessStartInfo(display ? "xvfb-run" : "mono", (display ? "-a mono " : "") + $"\"{exe}\" {args}")
        {
            UseShellExecute = false, RedirectStandardOutput = true,
        };
        // Both variables point at one folder, so under Mono the app reads and writes no real user
        // settings.
        start.EnvironmentVariables["HOME"] = start.EnvironmentVariables["XDG_CONFIG_HOME"] = home ?? TempFolder();
        using var process = Process.Start(start)!;
        // Output is read to the end before waiting, so a full pipe cannot stall the child process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    [Fact]
    public void IconsAreDrawnAtTheSmallIconSize()
    {
        var (code, output) = RunApp("--cli icons", display: true);
        Assert.Equal(0, code);
        Assert.Equal($"open: {{Width=16, Height=16}}{Environment.NewLine}closed: {{Width=16, Height=16}}", output);
    }

    [Fact]
    public void StatusWithNoServiceFails()
    {
        var (code, output) = RunApp("--cli status");
        Assert.Equal(1, code);
        // With nothing answering the pipe, the CLI still prints a ControlResponse line and exits
        // with 1.
        Assert.Equal(new ControlResponse("failed", Strings.ServiceUnavailable), LaneControl.Deserialize<ControlResponse>(output));
    }

    [Fact]
    public void StartWithNoAccountAsksToSignIn()
    {
        var (code, output) = RunApp("--cli start");
        Assert.Equal(1, code);
        Assert.Equal(new ControlResponse("failed", Strings.SignInFirst), LaneControl.Deserialize<ControlResponse>(output));
    }

    [Fact]
    public void ASwitchedOffServiceLeavesTheWiredSet()
    {
        var path = Path.Combine(TempFolder(), "preferences.json");
        var slack = new Service("slack", "Slack", "number", ["slack.com"]);
        var preferences = new Preferences(path);
        preferences.SetEnabled("discord", false);
        Assert.Equal(["slack.com"], Catalog.Domains([Catalog.Bundled[0], slack], preferences.EnabledServices([Catalog.Bundled[0], slack])));

        preferences.SetEnabled("discord", true);
        // A new Preferences on the same path sees the change, which shows SetEnabled persisted it.
        Assert.Equal(["discord", "slack"], new Preferences(path).EnabledServices([Catalog.Bundled[0], slack]).OrderBy(id => id));

        // An unreadable file still yields the bundled service as enabled.
        File.WriteAllText(path, "not json");
        Assert.Equal(["discord"], preferences.EnabledServices(Catalog.Bundled));
    }

    [Fact]
    public void TheAccountIsKeptUntilCleared()
    {
        var tokens = new TokenStore(Path.Combine(TempFolder(), "LaneOpen", "account.json"));
        Assert.Null(tokens.Read());
        tokens.Save("me@example.com", "t0k3n");
        Assert.Equal(("me@example.com", "t0k3n"), tokens.Read());
        tokens.Clear();
        Assert.Null(tokens.Read());
    }

    [Fact]
    public void RefusalsSayWhatToDo()
    {
        Assert.Contains("42 seconds", Strings.For(new AccountException(AccountFailureKind.TooSoon, 42)));
        Assert.Contains("Desk, Laptop, Phone",
            Strings.For(new AccountException(AccountFailureKind.TooManyDevices, devices: ["Desk", "Laptop", "Phone"])));
    }

    [Fact]
    public void StartWithWindowsIsOnAfterTheFirstRunOnly()
    {
        // A unique key keeps this test off the real startup setting. The finally block removes the
        // key and restores Root.
        Startup.Root = $@"Software\LaneOpenTests\{Guid.NewGuid()}";
        try
        {
            Assert.False(Startup.IsEnabled);
            Startup.EnableOnFirstRun();
            Assert.True(Startup.IsEnabled);

            Startup.Set(false);
            Assert.False(Startup.IsEnabled);
            // Once switched off, a later first-run call leaves it off.
            Startup.EnableOnFirstRun();
            Assert.False(Startup.IsEnabled);
        }
        finally
        {
            // Passing false means a missing key raises no exception.
            Registry.CurrentUser.DeleteSubKeyTree(Startup.Root, false);
            Startup.Root = "Software";
        }
    }
}
