using System.Net;
using System.Text;
using System.Text.Json;
using LaneOpen.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace LaneOpen.Tests;

public class CoreTests
{
    /// <summary>
    /// Passes IsAcceptableNode: a DNS host, a GUID uuid and an absolute path.
    /// </summary>
    static readonly Node GoodNode = new("edge.example.net", Guid.NewGuid().ToString(), "/lane");
    static readonly Service Discord = Catalog.Bundled[0];
    /// <summary>
    /// Slack repeats discord.com, so de-duplication shows when both services are enabled.
    /// </summary>
    static readonly Service Slack = new("slack", "Slack", "number", ["slack.com", "slack-edge.com", "discord.com"]);

    [Fact]
    public void BuildRoutesTheEnabledDomainsThroughTheNode()
    {
        var config = JsonDocument.Parse(ConfigBuilder.Build(GoodNode, ["discord.com", "slack.com"])).RootElement;

        var rule = config.GetProperty("dns").GetProperty("rules")[0];
        Assert.Equal("fake", rule.GetProperty("server").GetString());
        // The suffix list keeps the order it was given in.
        Assert.Equal(["discord.com", "slack.com"], rule.GetProperty("domain_suffix").EnumerateArray().Select(d => d.GetString()));
        var tunnel = config.GetProperty("outbounds")[0];
        Assert.Equal(GoodNode.Host, tunnel.GetProperty("server").GetString());
        Assert.Equal(GoodNode.Uuid, tunnel.GetProperty("uuid").GetString());
        Assert.Equal(GoodNode.Path, tunnel.GetProperty("transport").GetProperty("path").GetString());
        Assert.Throws<ArgumentException>(() => ConfigBuilder.Build(GoodNode, []));
    }

    [Fact]
    public void DomainsAreThoseOfTheEnabledServicesEachOnce()
    {
        var domains = Catalog.Domains([Discord, Slack], new HashSet<string> { "slack" });
        // Discord is off, so Slack's copy of discord.com stays, in Slack's own order.
        Assert.Equal(["slack.com", "slack-edge.com", "discord.com"], domains);

        var both = Catalog.Domains([Discord, Slack], new HashSet<string> { "discord", "slack" });
        Assert.Equal(both.Distinct().Count(), both.Count);
        // Discord's 12 domains plus slack.com and slack-edge.com. Slack's discord.com is the
        // duplicate that is dropped.
        Assert.Equal(Discord.Domains.Count + 2, both.Count);
    }

    // --- The signed feed ----------------------------------------------------------------------------------

    static readonly Ed25519PrivateKeyParameters TestKey = new(new SecureRandom());
    /// <summary>
    /// A fresh key pair per run. The verifier gets only the public half, under the id "test".
    /// </summary>
    static readonly Dictionary<string, string> TestKeys = new()
    {
        ["test"] = Convert.ToBase64String(TestKey.GeneratePublicKey().GetEncoded()),
    };

    /// <summary>
    /// Signing always uses TestKey, and key only sets the id written in the file, so "other" is an
    /// unknown id. tamper alters the payload after signing, so the signature no longer matches it.
    /// </summary>
    static byte[] SignedFeed(int version, IReadOnlyList<Service> services, string key = "test", Func<byte[], byte[]>? tamper = null)
    {
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Feed(version, services)));
        var signer = new Ed25519Signer();
        signer.Init(true, TestKey);
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["key"] = key,
            ["payload"] = Convert.ToBase64String(tamper?.Invoke(payload) ?? payload),
            ["signature"] = Convert.ToBase64String(signature),
        });
    }

    [Fact]
    public void VerifyTakesAGoodFeedAndRefusesTamperingUnknownKeysAndDowngrades()
    {
        var feed = FeedVerifier.Verify(SignedFeed(3, [Discord, Slack]), TestKeys, 3);
        Assert.Equal(3, feed.Version);
        Assert.Equal([Discord, Slack], feed.Services);

        // evil.com is swapped in after signing, so this is a bad signature.
        Assert.Throws<FeedException>(() => FeedVerifier.Verify(
            SignedFeed(3, [Slack], tamper: p => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(p).Replace("slack.com", "evil.com"))),
            TestKeys, 0));
        Assert.Throws<FeedException>(() => FeedVerifier.Verify(SignedFeed(3, [Slack], key: "other"), TestKeys, 0));
        // Version 2 against a minimum of 3 is a downgrade.
        Assert.Throws<FeedException>(() => FeedVerifier.Verify(SignedFeed(2, [Slack]), TestKeys, 3));
        // Not JSON, so not a signed feed.
        Assert.Throws<FeedException>(() => FeedVerifier.Verify(Encoding.UTF8.GetBytes("<html>"), TestKeys, 0));
    }

    [Fact]
    public async Task ANewerFeedReplacesTheBundledSetAndIsCached()
    {
        var cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "catalog.signed.json");
        var good = new Uri("https://mirror-b.example/feed");
        // The first mirror throws, so this store only succeeds if it goes on to the next URL.
        var store = new CatalogStore(cache, TestKeys, [new("https://mirror-a.example/feed"), good],
            (url, _) => url == good ? Task.FromResult(SignedFeed(5, [Discord, Slack])) : throw new HttpRequestException("down"));

        Assert.True(await store.RefreshAsync());
        Assert.Equal(5, store.Version);
        Assert.Equal([Discord, Slack], store.Services);
        Assert.False(await store.RefreshAsync());     // the same feed again is unchanged

        // With no URLs and a failing fetch, version 5 can only come from the cache file the first
        // store wrote.
        var reopened = new CatalogStore(cache, TestKeys, [], (_, _) => throw new HttpRequestException());
        Assert.Equal(5, reopened.Version);
        Assert.Equal([Discord, Slack], reopened.Services);
    }

    [Fact]
    public async Task NoGoodFeedKeepsTheBundledCatalog()
    {
        // No cache path. Mirror a signs with an unknown id and mirror b returns a bare object, so
        // neither is accepted.
        var store = new CatalogStore(null, TestKeys, [new("https://a.example/"), new("https://b.example/")],
            (url, _) => Task.FromResult(url.Host == "a.example" ? SignedFeed(1, [Slack], key: "other") : Encoding.UTF8.GetBytes("{}")));

        Assert.False(await store.RefreshAsync());
        // The very bundled instance is kept, not a copy, and the version stays 0.
        Assert.Same(Catalog.Bundled, store.Services);
        Assert.Equal(0, store.Version);
    }

    // --- The account surface ------------------------------------------------------------------------------

    sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(answer(request));
    }

    /// <summary>
    /// Every request gets the same canned status and body, whatever its path or method.
    /// </summary>
    static AccountClient Client(HttpStatusCode status, string body = "{}") => new(new HttpClient(new Answering(_ =>
        new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }))
    {
        BaseAddress = new("https://account.example/"),
    });

    static async Task<AccountException> Refused(Func<Task> call) => await Assert.ThrowsAsync<AccountException>(call);

    [Fact]
    public async Task RequestCodeTellsACooldownFromTheDailyLimit()
    {
        // Both refusals are 429, so the kind comes from the body's reason, and retryAfter from
        // cooldown is carried over.
        var cooldown = await Refused(() => Client((HttpStatusCode)429, """{"reason":"cooldown","retryAfter":42}""").RequestCodeAsync("a@b.c", "en"));
        Assert.Equal((AccountFailureKind.TooSoon, 42), (cooldown.Kind, cooldown.RetryAfter));

        var daily = await Refused(() => Client((HttpStatusCode)429, """{"reason":"daily"}""").RequestCodeAsync("a@b.c", "en"));
        Assert.Equal(AccountFailureKind.DailyLimit, daily.Kind);
    }

    [Fact]
    public async Task VerifyNamesTheDevicesOfAFullAccount()
    {
        var full = await Refused(() => Client(HttpStatusCode.Conflict, """{"devices":[{"name":"Desk"},{"name":"Laptop"}]}""")
            .VerifyAsync("a@b.c", "123456", "Pc", "en"));
        Assert.Equal(AccountFailureKind.TooManyDevices, full.Kind);
        Assert.Equal(["Desk", "Laptop"], full.Devices);
    }

    [Fact]
    public async Task LaneRefusalsCarryTheirKind()
    {
        var unpaid = await Refused(() => Client(HttpStatusCode.PaymentRequired, """{"reason":"unpaid"}""").LaneAsync("t"));
        Assert.Equal((AccountFailureKind.NotEntitled, "unpaid"), (unpaid.Kind, unpaid.Reason));

        // The host is an IP address, the uuid is not a GUID and the path is relative. The client
        // reports the refused node as Unavailable.
        var badNode = await Refused(() => Client(HttpStatusCode.OK,
            """{"node":{"host":"10.0.0.1","uuid":"not-a-guid","path":"lane"}}""").LaneAsync("t"));
        Assert.Equal(AccountFailureKind.Unavailable, badNode.Kind);

        // A transport failure also maps to Unavailable rather than escaping as
        // HttpRequestException.
        var unreachable = new AccountClient(new HttpClient(new Answering(_ => throw new HttpRequestException("refused")))
        {
            BaseAddress = new("https://account.example/"),
        });
        Assert.Equal(AccountFailureKind.Unavailable, (await Refused(() => unreachable.LaneAsync("t"))).Kind);
    }

    [Fact]
    public void ALineThatIsNotJsonIsNoAnswer()
    {
        Assert.Null(LaneControl.Deserialize<ControlResponse>("Access denied"));
        Assert.Equal("open", LaneControl.Deserialize<ControlResponse>("""{"state":"open"}""")?.State);
    }
}
