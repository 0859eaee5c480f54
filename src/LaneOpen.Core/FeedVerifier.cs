using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LaneOpen.Core;

/// <summary>A verified catalog: its version and its services.</summary>
public sealed record Feed(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("services")] IReadOnlyList<Service> Services);

/// <summary>A feed that is malformed, signed by an unknown key, tampered with or older than the one in use.</summary>
public sealed class FeedException : Exception
{
    public FeedException(string message) : base(message) { }
}

/// <summary>Checks a signed feed file: <c>{"key", "payload", "signature"}</c>, the payload being the base64 feed
/// JSON and the signature its Ed25519 signature.</summary>
public static class FeedVerifier
{
    /// <exception cref="FeedException"/>
    public static Feed Verify(byte[] bytes, IReadOnlyDictionary<string, string> keys, int minVersion)
    {
        SignedFile? file;
        byte[] payload, signature;
        try
        {
            file = JsonSerializer.Deserialize<SignedFile>(bytes);
            payload = Convert.FromBase64String(file?.Payload ?? "");
            signature = Convert.FromBase64String(file?.Signature ?? "");
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            // Only JSON and base64 errors become FeedException. Any other exception propagates
            // unchanged.
            throw new FeedException("not a signed feed");
        }

        // The file names its own key id, but only keys already in the given dictionary are used. A
        // file therefore cannot supply the key it is checked against.
        if (file?.Key is not { } id || !keys.TryGetValue(id, out var key)) throw new FeedException("unknown key");
        var signer = new Ed25519Signer();
        signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(key), 0));
        signer.BlockUpdate(payload, 0, payload.Length);
        // The signature covers the payload bytes exactly as sent, before UTF-8 decoding or
        // parsing, so any change to them fails here.
        if (!signer.VerifySignature(signature)) throw new FeedException("bad signature");

        // Deserialize gives null for a payload that is not JSON, and the check below turns that
        // into "not a catalog".
        var feed = LaneControl.Deserialize<Feed>(System.Text.Encoding.UTF8.GetString(payload));
        if (feed?.Services is null) throw new FeedException("not a catalog");
        // Equal versions pass, so refetching the feed in use is accepted. A minVersion of 0
        // accepts any version that is not negative.
        if (feed.Version < minVersion) throw new FeedException($"version {feed.Version} is older than {minVersion}");
        return feed;
    }

    private sealed record SignedFile(
        [property: JsonPropertyName("key")] string? Key,
        [property: JsonPropertyName("payload")] string? Payload,
        [property: JsonPropertyName("signature")] string? Signature);
}
