namespace LaneOpen.Core;

/// <summary>What every platform's copy of the app shares: the account surface and the signed catalog's keys.</summary>
public static class Shared
{
    /// <summary>The account website. The setting <c>LANEOPEN_API</c> points it elsewhere, such as at this machine.</summary>
    public static readonly Uri ApiBase = new(Environment.GetEnvironmentVariable("LANEOPEN_API") ?? "https://laneopen.app/");

    public const string Platform = "windows";

    /// <summary>Where the signed catalog is published, tried in order.</summary>
    public static readonly IReadOnlyList<Uri> FeedUrls = [new(ApiBase, "catalog/catalog.signed.json")];

    /// <summary>Key id to base64 Ed25519 public key; a feed signed with any other key is refused.</summary>
    public static readonly IReadOnlyDictionary<string, string> FeedKeys = new Dictionary<string, string>
    {
        ["laneopen-feed-1"] = "/zfhbx10jWDIVENv34Kag69ZmEXcX9qDdE94A23pPBU=",
    };
}
