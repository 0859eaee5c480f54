using LaneOpen.Core;

namespace LaneOpen.App;

internal static class Program
{
    /// <summary>
    /// Entry for the per-user app. With no arguments it runs the tray; with
    /// `--cli ACTION` it sends one request to the LocalSystem service and prints
    /// the response (used by the Setup sign-in action and by hand).
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args is [ "--cli", var action, ..])
        {
            // Only the Setup sign-in action comes from outside. The CLI never
            // picks servers — the account service does (DECISIONS.md D-036).
            if (action == "icons")
            {
                using var icons = new TrayIcons();
                foreach (var open in new[] { true, false })
                    Console.WriteLine($"{(open ? "open" : "closed")}: {icons.For(open).Size}");
            }
            else if (action == "start")
            {
                if (new TokenStore().Read() is not (_, var token))
                {
                    Console.WriteLine(LaneControl.Serialize(new ControlResponse("failed", Strings.SignInFirst)));
                    return 1;
                }
                try
                {
                    var lane = new AccountClient(AccountClient.CreateHttp()).LaneAsync(token)
                        .GetAwaiter().GetResult();
                    var request = new ControlRequest(action,
                        Catalog.Domains(Catalog.Bundled, new Preferences().EnabledServices(Catalog.Bundled)),
                        lane.Node);
                    var viaService = LaneClient.SendAsync(request).GetAwaiter().GetResult();
                    Console.WriteLine(LaneControl.Serialize(viaService));
                    return viaService.State == "failed" ? 1 : 0;
                }
                catch (AccountException ex)
                {
                    Console.WriteLine(LaneControl.Serialize(
                        new ControlResponse("failed", Strings.For(ex))));
                    return 1;
                }
            }
            else
            {
                var request = new ControlRequest(action);
                var response = LaneClient.SendAsync(request).GetAwaiter().GetResult();
                Console.WriteLine(LaneControl.Serialize(response));
                return response.State == "failed" ? 1 : 0;
            }
            return 0;
        }

        using var mutex = new Mutex(true, "LaneOpen.Tray", out var first);
        if (!first) return 0;                       // already running in this session

        ApplicationConfiguration.Initialize();
        Startup.EnableOnFirstRun();
        Application.Run(new TrayContext());
        return 0;
    }
}
