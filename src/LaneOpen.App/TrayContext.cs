using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using LaneOpen.Core;

namespace LaneOpen.App;

/// <summary>
/// Tray icon + menu. Only per-service toggles are shown (DECISIONS.md D-007);
/// open/close and service checks go to the service over the control pipe. When
/// nobody is signed in the user is offered exactly one thing: sign in (D-036).
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    readonly NotifyIcon _icon = new() { Visible = true };
    readonly ContextMenuStrip _menu = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };
    readonly Preferences _preferences = new();
    IReadOnlyList<Service> _services => _catalog.Services;
    readonly CatalogStore _catalog = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LaneOpen", "catalog.signed.json"));
    readonly System.Windows.Forms.Timer _catalogTimer = new() { Interval = 6 * 3600 * 1000 };
    readonly Dictionary<string, string> _health = new();
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    readonly TrayIcons _icons = new();
    readonly TokenStore _tokens = new();
    readonly AccountClient _account = new(AccountClient.CreateHttp());
    ControlResponse _status = new("closed");
    (string email, string token)? _signedIn;
    bool _busy;

    public TrayContext()
    {
        _signedIn = _tokens.Read();
        _icon.ContextMenuStrip = _menu;
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMenu(); };
        _menu.Opening += (_, _) => Rebuild();
        _timer.Tick += async (_, _) => await RefreshAsync();
        SystemEvents.UserPreferenceChanged += OnThemeChanged;
        _timer.Start();
        // The signed catalog file is the source of truth (D-039); "Up to date"
        // keeps the bundled copy, which stays the fallback while it is stale.
        _catalogTimer.Tick += async (_, _) => await RefreshCatalogAsync();
        _catalogTimer.Start();
        RefreshCatalogAsync();
        Render();
        RefreshAsync();
    }

    void OnThemeChanged(object? sender, UserPreferenceChangedEventArgs e) => Render();

    void ShowMenu()
    {
        // NotifyIcon has no documented, public way to pop its own context menu
        // on a left click; this private WinForms method does exactly that.
        typeof(NotifyIcon)
            .GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.Invoke(_icon, null);
    }

    bool IsOpen => _status.State == "open";

    async Task RefreshAsync()
    {
        if (_busy) return;
        var before = _status;
        var status = await LaneClient.SendAsync(new ControlRequest("status"),
            TimeSpan.FromSeconds(4));
        // A toggle that set the status while this answer was on its way is newer.
        if (_busy || !ReferenceEquals(_status, before)) return;
        _status = status;
        // Health is only meaningful through the tunnel; drop it when it closes.
        if (_status.State != before.State)
        {
            if (IsOpen) _ = CheckHealthAsync(); else _health.Clear();
        }
        Render();
    }

    /// <summary>
    /// Picks up a new signed catalog and makes it live immediately
    /// (TECH.md §7.3, DECISIONS.md D-039): the open tunnel is re-applied with
    /// the new set.
    /// </summary>
    async Task RefreshCatalogAsync()
    {
        var before = Catalog.Domains(_services, _preferences.EnabledServices(_services));
        if (!await _catalog.RefreshAsync()) return;         // "Up to date" keeps what is live
        var after = Catalog.Domains(_services, _preferences.EnabledServices(_services));
        if (!IsOpen || _busy || before.SequenceEqual(after)) return;

        _busy = true;
        try
        {
            var node = after.Count > 0 ? await FetchNodeAsync() : null;
            _status = node is null
                ? await LaneClient.SendAsync(new ControlRequest("stop"))
                : await LaneClient.SendAsync(
                    new ControlRequest("start", after, node));
            _health.Clear();
            if (IsOpen) _ = CheckHealthAsync();
        }
        finally
        {
            _busy = false;
            Render();
        }
    }

    void CopyDiagnostics()
    {
        var enabled = _preferences.EnabledServices(_services);
        var lines = new[]
        {
            $"LaneOpen {Application.ProductVersion} (Windows {Environment.OSVersion.Version}, {RuntimeInformation.OSArchitecture})",
            $"Status: {_status.State}",
            $"Open since: {_status.Since?.ToString("u") ?? "-"}",
            $"Services: {string.Join(", ", enabled.Order())}",
            // Which daily set we are running — version 0 is still the bundled one.
            $"Catalog: {(_catalog.Version == 0 ? "bundled" : $"v{_catalog.Version}")}",
            $"Signed in: {(_signedIn is null ? "no" : "yes")}",
            $"Last error: {_status.Error ?? "-"}",
        };
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
    }

    /// <summary>The API's answer for the verified account; handles re-sign-in.</summary>
    async Task<Node?> FetchNodeAsync()
    {
        if (_signedIn is not var (_, token))
        {
            _status = new ControlResponse("closed", Strings.SignInFirst);
            return null;
        }
        try
        {
            return (await _account.LaneAsync(token)).Node;
        }
        catch (AccountException ex)
        {
            if (ex.Kind == AccountFailureKind.NotSignedIn)
            {
                _tokens.Clear();
                _signedIn = null;
            }
            _status = new ControlResponse("closed", Strings.For(ex));
            return null;
        }
    }

    void SignIn()
    {
        // The website does the sign-in (D-036); the form never sees a credential.
        using var form = new SignInForm(_account);
        if (form.ShowDialog() != DialogResult.OK || form.Token is null || form.Email is null) return;
        _tokens.Save(form.Email, form.Token);
        _signedIn = (form.Email, form.Token);
        _status = _status with { Error = null };
        Render();
    }

    async Task SignOutAsync()
    {
        if (_signedIn is not var (_, token)) return;
        if (IsOpen) _status = await LaneClient.SendAsync(new ControlRequest("stop"));
        await _account.SignOutAsync(token);
        _tokens.Clear();
        _signedIn = null;
        _health.Clear();
        Render();
    }

    /// <summary>Opens a page of the account website in the default browser.</summary>
    static void OpenWebsite(string page)
        => Process.Start(new ProcessStartInfo(
            new Uri(Shared.ApiBase, $"{Strings.LanguageCode}/{page}").ToString()) { UseShellExecute = true });

    async Task ToggleAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            if (IsOpen)
            {
                _status = await LaneClient.SendAsync(new ControlRequest("stop"));
            }
            else
            {
                var domains = Catalog.Domains(_services, _preferences.EnabledServices(_services));
                if (domains.Count == 0)
                {
                    _status = new ControlResponse("closed", Strings.NoServices);
                    return;
                }

                _status = _status with { State = "opening", Error = null };
                Render();
                var node = await FetchNodeAsync();
                if (node is null) return;
                _status = await LaneClient.SendAsync(
                    new ControlRequest("start", domains, node));
            }

            if (IsOpen) _ = CheckHealthAsync(); else _health.Clear();
        }
        finally
        {
            _busy = false;
            Render();
        }
    }

    /// <summary>Turns one service on or off, applying it immediately if open.</summary>
    async Task SetServiceAsync(string id, bool enabled)
    {
        _preferences.SetEnabled(id, enabled);
        if (!IsOpen) return;

        var domains = Catalog.Domains(_services, _preferences.EnabledServices(_services));
        _busy = true;
        try
        {
            var node = domains.Count > 0 ? await FetchNodeAsync() : null;
            _status = node is null
                ? await LaneClient.SendAsync(new ControlRequest("stop"))
                : await LaneClient.SendAsync(
                    new ControlRequest("start", domains, node));
            _health.Clear();
            if (IsOpen) _ = CheckHealthAsync();
        }
        finally
        {
            _busy = false;
            Render();
        }
    }

    /// <summary>
    /// Probes each enabled service. A 4xx answer still counts as reachable: the
    /// question is whether the doors answer, not whether we are allowed in.
    /// </summary>
    async Task CheckHealthAsync()
    {
        var enabled = _preferences.EnabledServices(_services);
        foreach (var service in _services.Where(s =>
            enabled.Contains(s.Id) && s.Probe is not null))
        {
            _health[service.Id] = Strings.Checking;
            var watch = Stopwatch.StartNew();
            try
            {
                using var reply = await _http.GetAsync(service.Probe,
                    HttpCompletionOption.ResponseHeadersRead);
                _health[service.Id] = (int)reply.StatusCode < 500
                    ? Strings.Reachable(watch.ElapsedMilliseconds)
                    : Strings.NotReachable;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _health[service.Id] = Strings.NotReachable;
            }
        }
    }

    string StatusText => _status.State switch
    {
        "open" => Strings.LaneOpen,
        "opening" => Strings.Opening,
        _ => Strings.LaneClosed,
    };

    void Render()
    {
        _icon.Icon = _icons.For(IsOpen);
        var text = "LaneOpen — " + StatusText;
        _icon.Text = text.Length > 63 ? text[..63] : text;     // NotifyIcon.Text < 64
    }

    void Rebuild()
    {
        _menu.Items.Clear();
        _menu.Items.Add(new ToolStripMenuItem($"LaneOpen — {StatusText}") { Enabled = false });
        if (!string.IsNullOrEmpty(_status.Error))
            _menu.Items.Add(new ToolStripMenuItem(_status.Error!) { Enabled = false, ForeColor = Color.Firebrick });
        // Only one path in and one way out are offered — there is nothing else
        // to pick (DECISIONS.md D-036, D-048).
        if (_signedIn is null)
        {
            var signIn = new ToolStripMenuItem(Strings.SignIn) { Font = new Font(_menu.Font, FontStyle.Bold) };
            signIn.Click += (_, _) => SignIn();
            _menu.Items.Add(signIn);
        }
        else
        {
            var toggle = new ToolStripMenuItem(IsOpen ? Strings.CloseLane : Strings.OpenLane)
            {
                Enabled = !_busy,
            };
            toggle.Click += async (_, _) => await ToggleAsync();
            _menu.Items.Add(toggle);
        }
        _menu.Items.Add(new ToolStripSeparator());

        var enabled = _preferences.EnabledServices(_services);
        foreach (var service in _services)
        {
            var label = _health.TryGetValue(service.Id, out var h)
                ? $"{service.Name} — {h}" : service.Name;
            var item = new ToolStripMenuItem(label)
            {
                Checked = enabled.Contains(service.Id),
                CheckOnClick = true,
                Enabled = !_busy,
            };
            // Re-rendering recreates the menu items, so read the state being set.
            item.CheckedChanged += async (_, _) => await SetServiceAsync(service.Id, item.Checked);
            _menu.Items.Add(item);
        }
        _menu.Items.Add(new ToolStripMenuItem(Strings.Explainer) { Enabled = false });
        _menu.Items.Add(new ToolStripSeparator());

        if (_signedIn is var (email, _))
        {
            _menu.Items.Add(new ToolStripMenuItem(email) { Enabled = false });
            var account = new ToolStripMenuItem(Strings.ManageAccount);
            account.Click += (_, _) => OpenWebsite("account");
            _menu.Items.Add(account);

            var signOut = new ToolStripMenuItem(Strings.SignOut) { Enabled = !_busy };
            signOut.Click += async (_, _) => await SignOutAsync();
            _menu.Items.Add(signOut);
            _menu.Items.Add(new ToolStripSeparator());
        }

        var startup = new ToolStripMenuItem(Strings.StartWithWindows)
        {
            Checked = Startup.IsEnabled,
            CheckOnClick = true,
        };
        startup.CheckedChanged += (_, _) => Startup.Set(startup.Checked);
        _menu.Items.Add(startup);

        var copy = new ToolStripMenuItem(Strings.CopyDiagnostics);
        copy.Click += (_, _) => CopyDiagnostics();
        _menu.Items.Add(copy);

        var quit = new ToolStripMenuItem(Strings.Quit);
        quit.Click += (_, _) => { _icon.Visible = false; ExitThread(); };
        _menu.Items.Add(quit);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SystemEvents.UserPreferenceChanged -= OnThemeChanged;
            _catalogTimer.Dispose();
            _timer.Dispose();
            _icon.Dispose();
            _menu.Dispose();
            _http.Dispose();
            _icons.Dispose();
        }
        base.Dispose(disposing);
    }
}
