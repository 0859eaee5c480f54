using System.Text.Json.Serialization;

namespace LaneOpen.Core;

/// <summary>The unit users toggle: one service and every domain it needs.</summary>
/// <param name="Probe">Plain-HTTPS URL whose reachability is the service's health signal. When null, health falls back
/// to the service's first domain.</param>
public sealed record Service(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("symbol")] string Symbol,
    [property: JsonPropertyName("domains")] IReadOnlyList<string> Domains,
    [property: JsonPropertyName("probe")] string? Probe = null)
{
    /// <summary>Compares the domain lists by content, so an identical refetched feed counts as unchanged.</summary>
    public bool Equals(Service? other) =>
        other is not null && Id == other.Id && Name == other.Name && Symbol == other.Symbol && Probe == other.Probe
        && Domains.SequenceEqual(other.Domains);

    /// <summary>
    /// Hashes only Id, Name and the domain count, so services that Equals calls equal always hash
    /// alike. Lists of the same length but different content are left for Equals to tell apart.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name, Domains.Count);
}

/// <summary>
/// Domains keeps first occurrences in service order. With Discord then Slack enabled, Slack's
/// discord.com is dropped, leaving Discord's 12 domains plus Slack's other 2, so 14.
/// </summary>
public static class Catalog
{
    /// <summary>The wired set: every domain of the enabled services, each listed once.</summary>
    public static IReadOnlyList<string> Domains(IEnumerable<Service> services, ISet<string> enabled) =>
        services.Where(s => enabled.Contains(s.Id)).SelectMany(s => s.Domains).Distinct().ToList();

    /// <summary>Services compiled into the app: the seed catalog, and the fallback when every signed feed is unreachable
    /// or fails verification.</summary>
    public static readonly IReadOnlyList<Service> Bundled =
    [
        new("discord", "Discord", "bubble.left.and.bubble.right", [
            "discord.com", "discord.gg", "discord.media", "discordapp.com", "discordapp.net", "discordcdn.com",
            "discord.dev", "discord.new", "discord.gift", "discord.co", "dis.gd", "discordstatus.com",
        ], Probe: "https://discord.com/api/v10/gateway"),
    ];
}
