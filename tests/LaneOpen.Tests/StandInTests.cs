using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using LaneOpen.App;
using LaneOpen.Core;

namespace LaneOpen.Tests;

/// <summary>One stand-in of stubs/, run as a process on this machine.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process _process;
    readonly List<string> _lines = new();

    public StandIn(string name, string args)
    {
        // The trailing separator is trimmed so that GetDirectoryName below yields the parent
        // folder instead of the output folder itself.
        var output = AppContext.BaseDirectory.TrimEnd('/', '\\');
        // From an output folder such as tests/LaneOpen.Tests/bin/Debug/net10.0, five steps up
        // reach the root, and the build configuration name (Debug here) is reused for the stub's
        // own bin folder.
        var dll = Path.Combine(output, "..", "..", "..", "..", "..", "stubs", name, "bin",
            Path.GetFileName(Path.GetDirectoryName(output)), "net10.0", name + ".dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true,
        })!;
        // The handler runs on another thread while WaitFor reads, hence the shared lock; a null
        // line marks the end of output and is skipped.
        _process.OutputDataReceived += (_, e) => { lock (_lines) if (e.Data is not null) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    /// <summary>The first group of the newest output line that matches.</summary>
    public string WaitFor(string pattern)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds, and takes the newest matching line so
        // a repeated message yields its latest value.
        for (var tries = 0; tries < 300; tries++, Thread.Sleep(100))
            lock (_lines)
                if (_lines.Select(line => Regex.Match(line, pattern)).LastOrDefault(m => m.Success) is { } match)
                    return match.Groups[1].Value;
        throw new TimeoutException(pattern);
    }

    public void Tell(string line) => _process.StandardInput.WriteLine(line);

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>Both stand-ins, with the app and the core pointed at the account stand-in.</summary>
public sealed class StandIns : IDisposable
{
    public const string Api = "http://127.0.0.1:5187/";
    public readonly string Config = Path.Combine(AppTests.TempFolder(), "sing-box.json");
    public readonly StandIn Account, Service;

    /// <summary>Before any test runs, since Shared reads the setting once.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointAtTheAccountStandIn() => Environment.SetEnvironmentVariable("LANEOPEN_API", Api);

    public StandIns()
    {
        Account = new StandIn("AccountServer", "--urls " + Api.TrimEnd('/'));
        Service = new StandIn("LaneService", $"\"{Config}\"");
        // Only the wait matters here; the captured word is discarded.
        Account.WaitFor("Now (listening) on");
        Service.WaitFor("(listening) on laneopen-control");
    }

    public void Dispose()
    {
        Account.Dispose();
        Service.Dispose();
    }
}

public class StandInTests(StandIns standIns) : IClassFixture<StandIns>
{
    /// <summary>
    /// Reads the CLI's printed output as a ControlResponse; the exit code is not checked here.
    /// </summary>
    static ControlResponse? Answer((int code, string output) run) => LaneControl.Deserialize<ControlResponse>(run.output);

    [Fact]
    public async Task ASignedInAccountOpensTheLaneOnceEntitled()
    {
        var account = new AccountClient(AccountClient.CreateHttp());
        var email = $"{Guid.NewGuid():N}@example.com";
        await account.RequestCodeAsync(email, Strings.LanguageCode);
        var code = standIns.Account.WaitFor($"code for {email}: (\\d+)");
        var wrong = await Assert.ThrowsAsync<AccountException>(() => account.VerifyAsync(email, "wrong", "Desk", Strings.LanguageCode));
        Assert.Equal(AccountFailureKind.InvalidCode, wrong.Kind);
        var token = await account.VerifyAsync(email, code, "Desk", Strings.LanguageCode);
        var home = AppTests.TempFolder();
        new TokenStore(Path.Combine(home, "LaneOpen", "account.json")).Save(email, token);

        // Without entitlement, start must report exactly the text shown for an unpaid NotEntitled
        // failure.
        var unpaid = Strings.For(new AccountException(AccountFailureKind.NotEntitled, reason: "unpaid"));
        Assert.Equal(new ControlResponse("failed", unpaid), Answer(AppTests.RunApp("--cli start", home)));

        standIns.Account.Tell($"entitle {email}");
        // Waiting for the echo ensures the entitlement is applied before the app runs again.
        standIns.Account.WaitFor($"(entitled) {email}");
        Assert.Equal("open", Answer(AppTests.RunApp("--cli start", home))?.State);
        // The first DNS rule's domain suffixes must match the first bundled service's domains, in
        // order.
        var rule = JsonDocument.Parse(File.ReadAllText(standIns.Config)).RootElement.GetProperty("dns").GetProperty("rules")[0];
        Assert.Equal(Catalog.Bundled[0].Domains, rule.GetProperty("domain_suffix").EnumerateArray().Select(d => d.GetString()!));
        Assert.Equal("open", Answer(AppTests.RunApp("--cli status", home))?.State);
        var stop = AppTests.RunApp("--cli stop", home);
        // Stopping must exit with 0 and report closed, and the service must then remove its config
        // file.
        Assert.Equal((0, "closed"), (stop.code, Answer(stop)?.State));
        Assert.False(File.Exists(standIns.Config));

        await account.SignOutAsync(token);
        // After sign-out the same token must be refused as not signed in.
        var signedOut = await Assert.ThrowsAsync<AccountException>(() => account.LaneAsync(token));
        Assert.Equal(AccountFailureKind.NotSignedIn, signedOut.Kind);
    }

    [Fact]
    public async Task TheCatalogRefreshesFromTheSignedFeed()
    {
        var store = new CatalogStore(null);
        Assert.True(await store.RefreshAsync());
        Assert.Equal(2, store.Version);
        Assert.Equal(["discord", "telegram"], store.Services.Select(s => s.Id));
    }
}
