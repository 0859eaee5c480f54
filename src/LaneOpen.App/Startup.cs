using Microsoft.Win32;

namespace LaneOpen.App;

/// <summary>"Start with Windows": the per-user Run value that starts the tray at sign-in.</summary>
internal static class Startup
{
    const string Name = "LaneOpen";

    /// <summary>The HKCU key both values sit under; tests point it at a key of their own.</summary>
    internal static string Root = "Software";

    static string RunKey => Root + @"\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(Name) is not null;
        }
    }

    public static void Set(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) run.SetValue(Name, $"\"{Application.ExecutablePath}\"");
        else run.DeleteValue(Name, false);
    }

    /// <summary>Turns it on on the very first run only, so that a user's "off" sticks.</summary>
    public static void EnableOnFirstRun()
    {
        using var app = Registry.CurrentUser.CreateSubKey(Root + @"\LaneOpen");
        if (app.GetValue("FirstRun") is not null) return;
        app.SetValue("FirstRun", DateTime.UtcNow.ToString("u"));
        Set(true);
    }
}
