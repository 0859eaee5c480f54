// Stand-in for the LaneOpen account website, in memory on this machine: the account API (sign-in by an emailed code,
// at most three devices, the lane, sign-out) and the signed catalog feed. The "mail" is printed. Every account is
// unpaid until the line "entitle EMAIL" reaches this program's standard input, which only a test writes.
// Usage: AccountServer --urls http://127.0.0.1:PORT
using System.Collections.Concurrent;
using System.Text.Json;
using LaneOpen.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

var accounts = new ConcurrentDictionary<string, Account>();
var tokens = new ConcurrentDictionary<string, string>();
var feed = Sign(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "catalog.json")),
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "feed-signing.key")));
var app = WebApplication.Create(args);

app.MapPost("/api/auth/request-code", (CodeRequest body) =>
{
    if (body.Email is not { } email || !email.Contains('@')) return Results.BadRequest();
    var account = accounts.GetOrAdd(email, _ => new Account());
    lock (account)
    {
        var wait = 60 - (int)(DateTime.UtcNow - account.Sent).TotalSeconds;
        if (wait > 0) return Results.Json(new { reason = "cooldown", retryAfter = wait }, statusCode: 429);
        account.Code = Random.Shared.Next(100000, 1000000).ToString();
        account.Sent = DateTime.UtcNow;
        Console.WriteLine($"code for {email}: {account.Code}");
    }
    return Results.Ok();
});

app.MapPost("/api/auth/verify", (VerifyRequest body) =>
{
    if (body.Email is null || !accounts.TryGetValue(body.Email, out var account)) return Results.Unauthorized();
    lock (account)
    {
        if (account.Code is null || body.Code != account.Code) return Results.Unauthorized();
        var device = body.Device?.Name ?? "";
        if (!account.Devices.Contains(device) && account.Devices.Count >= 3)
            return Results.Json(new { devices = account.Devices.Select(name => new { name }) }, statusCode: 409);
        if (!account.Devices.Contains(device)) account.Devices.Add(device);
        account.Code = null;
    }
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = body.Email;
    return Results.Ok(new { token });
});

app.MapGet("/api/app/lane", (HttpRequest request) =>
{
    if (!tokens.TryGetValue(Bearer(request), out var email)) return Results.Unauthorized();
    var account = accounts[email];
    return account.Entitled
        ? Results.Ok(new { node = new Node("node.laneopen.test", account.Uuid, "/lane"), access = new { reason = "paid" } })
        : Results.Json(new { reason = "unpaid" }, statusCode: 402);
});

app.MapPost("/api/auth/logout", (HttpRequest request) => tokens.TryRemove(Bearer(request), out _) ? Results.Ok() : Results.Unauthorized());

app.MapGet("/catalog/catalog.signed.json", () => Results.Bytes(feed, "application/json"));

_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        if (!line.StartsWith("entitle ")) continue;
        accounts.GetOrAdd(line[8..], _ => new Account()).Entitled = true;
        Console.WriteLine($"entitled {line[8..]}");
    }
});
app.Run();

static string Bearer(HttpRequest request) => request.Headers.Authorization.ToString().Replace("Bearer ", "");

static byte[] Sign(byte[] payload, string privateKey)
{
    var signer = new Ed25519Signer();
    signer.Init(true, new Ed25519PrivateKeyParameters(Convert.FromBase64String(privateKey.Trim())));
    signer.BlockUpdate(payload, 0, payload.Length);
    return JsonSerializer.SerializeToUtf8Bytes(new
    {
        key = "laneopen-feed-1", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.GenerateSignature()),
    });
}

sealed class Account
{
    public string? Code;
    public DateTime Sent;
    public bool Entitled;
    public readonly List<string> Devices = [];
    public readonly string Uuid = Guid.NewGuid().ToString();
}

record CodeRequest(string? Email, string? Locale);
record Device(string? Name, string? Platform);
record VerifyRequest(string? Email, string? Code, Device? Device);
