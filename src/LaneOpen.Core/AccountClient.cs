using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LaneOpen.Core;

/// <summary>
/// The result of looking up a device's lane: the node to connect to and, for a trial, when it ends.
/// </summary>
public sealed record Lane(Node Node, string Reason, DateTimeOffset? Until);

/// <summary>
/// The client half of the lane-open architecture – the wire calls the account surface answers. A device
/// signs in with an emailed code and is then handed the lane to reach. One method per call, errors in one
/// vocabulary, so the app never re-derives why a request failed from a raw status code.
/// </summary>
public sealed class AccountClient
{
    private readonly HttpClient http;

    public AccountClient(HttpClient http) => this.http = http;

    /// <summary>A client aimed at the shared account surface — the same base every platform's copy uses.</summary>
    public static HttpClient CreateHttp()
        => new() { BaseAddress = Shared.ApiBase, Timeout = TimeSpan.FromSeconds(15) };

    // --- Sign-in ------------------------------------------------------------------------------------------

    /// <summary>Sends a one-time code to the address. <paramref name="locale"/> picks the mail's language.</summary>
    /// <exception cref="AccountException"/>
    public async Task RequestCodeAsync(string email, string locale, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "api/auth/request-code",
            new { email, locale }, null, ct);

        switch ((int)response.StatusCode)
        {
            case 200: return;
            case 400: throw new AccountException(AccountFailureKind.InvalidEmail);
            case 429:
                var limited = await ReadAsync<ErrorBody>(response, ct);
                throw limited?.Reason == "cooldown"
                    ? new AccountException(AccountFailureKind.TooSoon, limited.RetryAfter ?? 60)
                    : new AccountException(AccountFailureKind.DailyLimit);
            case 502: throw new AccountException(AccountFailureKind.MailFailed);
            default: throw new AccountException(AccountFailureKind.Unavailable);
        }
    }

    /// <summary>
    /// Exchanges the emailed code for the device's token. Capping the devices is server-side; when the
    /// account is turned away, <see cref="AccountException.Devices"/> carries the names of its devices.
    /// </summary>
    /// <exception cref="AccountException"/>
    public async Task<string> VerifyAsync(string email, string code, string deviceName, string locale,
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "api/auth/verify", new
        {
            email,
            code,
            locale,

            // The device name is cut to at most 60 characters.
            device = new { name = deviceName.Length > 60 ? deviceName[..60] : deviceName, platform = Shared.Platform },
        }, null, ct);

        switch ((int)response.StatusCode)
        {
            case 200:
            {
                var body = await ReadAsync<VerifyBody>(response, ct);
                return body?.Token is { Length: > 0 } token
                    ? token
                    : throw new AccountException(AccountFailureKind.Unavailable);
            }
            case 401: throw new AccountException(AccountFailureKind.InvalidCode);
            case 409:
            {
                var conflict = await ReadAsync<ErrorBody>(response, ct);
                throw new AccountException(AccountFailureKind.TooManyDevices, 0, "",
                    conflict?.Devices?.Select(d => d.Name ?? "").Where(n => n.Length > 0).ToList());
            }
            default: throw new AccountException(AccountFailureKind.Unavailable);
        }
    }

    // --- The lane -----------------------------------------------------------------------------------------

    /// <summary>
    /// The lane to reach. Only whether the device has one is entitlement — the lane itself is open.
    /// <see cref="AccountFailureKind.NotSignedIn"/> means the token is gone or stale; <see
    /// cref="AccountFailureKind.NotEntitled"/> names why there is no lane and what the app should say.
    /// </summary>
    /// <exception cref="AccountException"/>
    public async Task<Lane> LaneAsync(string token, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/app/lane", null, token, ct);

        switch ((int)response.StatusCode)
        {
            case 200:
            {
                var body = await ReadAsync<LaneBody>(response, ct);

                // Checked here as well as at the server: a missing node, or one that fails the check, is
                // treated as the backend being unavailable.
                var node = body?.Node;
                if (node is null || !LaneControl.IsAcceptableNode(node))
                {
                    throw new AccountException(AccountFailureKind.Unavailable);
                }

                return new Lane(node, body?.Access?.Reason ?? "", body?.Access?.Until);
            }
            case 401: throw new AccountException(AccountFailureKind.NotSignedIn);
            case 402:
            {
                var denied = await ReadAsync<ErrorBody>(response, ct);
                throw new AccountException(AccountFailureKind.NotEntitled, 0, denied?.Reason ?? "");
            }
            default: throw new AccountException(AccountFailureKind.Unavailable);
        }
    }

    /// <summary>Revokes the token. Unreachable simply leaves it to expire — sign-out never says no.</summary>
    public async Task SignOutAsync(string token, CancellationToken ct = default)
    {
        try { (await SendAsync(HttpMethod.Post, "api/auth/logout", null, token, ct)).Dispose(); }
        catch (AccountException)
        {
            // The token expires on its own; there is nothing here to retry.
        }
    }

    // --- Plumbing -----------------------------------------------------------------------------------------

    /// <summary>
    /// Sends a request and hands back whatever answer came — non-2xx is the caller's to interpret. Only the
    /// backend being unreachable surfaces here, as an <see cref="AccountException"/>.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, object? body, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);

        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        if (token is not null)
        {
            request.Headers.Authorization = new("Bearer", token);
        }

        try
        {
            return await http.SendAsync(request, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new AccountException(AccountFailureKind.Unavailable);
        }
    }

    /// <summary>Reads a JSON body, tolerating an answer that is not JSON.</summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    // --- Wire bodies --------------------------------------------------------------------------------------

    private sealed record ErrorBody(
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("retryAfter")] int? RetryAfter,
        [property: JsonPropertyName("devices")] List<DeviceBody>? Devices);

    private sealed record DeviceBody([property: JsonPropertyName("name")] string? Name);

    private sealed record VerifyBody([property: JsonPropertyName("token")] string? Token);

    private sealed record LaneBody(
        [property: JsonPropertyName("node")] Node? Node,
        [property: JsonPropertyName("access")] AccessBody? Access);

    private sealed record AccessBody(
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("until")] DateTimeOffset? Until);
}
