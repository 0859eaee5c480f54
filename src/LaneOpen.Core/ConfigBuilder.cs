using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LaneOpen.Core;

/// <summary>The tunnel server the app connects to.</summary>
public sealed record Node(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("uuid")] string Uuid,
    [property: JsonPropertyName("path")] string Path);

/// <summary>Produces the sing-box configuration for the Packet Tunnel — the single place routing policy lives.</summary>
public static class ConfigBuilder
{
    /// <summary>One DNS rule decides what is tunnelled:</summary>
    /// <remarks>
    /// An A query for a name inside the set answers from the fakeip pool, and only that pool's range is routed into the
    /// tun, so those connections leave through the node. Every other query goes to the local resolver.
    /// </remarks>
    public static string Build(Node node, IEnumerable<string> domains)
    {
        // The cast selects the string-to-JsonNode conversion, so each domain becomes one string
        // item of the array.
        var names = new JsonArray(domains.Select(d => (JsonNode?)d).ToArray());
        // Refused before anything is built, so no config is ever written with an empty suffix
        // list.
        if (names.Count == 0) throw new ArgumentException("at least one domain is required", nameof(domains));
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info", ["timestamp"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "fakeip", ["tag"] = "fake", ["inet4_range"] = "198.18.0.0/15" },
                    new JsonObject { ["type"] = "local", ["tag"] = "local" },
                    new JsonObject { ["type"] = "https", ["tag"] = "bootstrap", ["server"] = "1.1.1.1" }),
                ["rules"] = new JsonArray(new JsonObject
                {
                    ["domain_suffix"] = names,
                    ["query_type"] = new JsonArray("A"),
                    ["action"] = "route", ["server"] = "fake",
                }),
                ["final"] = "local", ["strategy"] = "ipv4_only",
            },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "laneopen",
                ["address"] = new JsonArray("172.18.0.1/30"), ["mtu"] = 1400, ["dns_mode"] = "disabled",
                ["auto_route"] = true, ["strict_route"] = false, ["route_address"] = new JsonArray("198.18.0.0/15"),
            }),
            ["outbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "vless", ["tag"] = "tunnel", ["server"] = node.Host, ["server_port"] = 443,
                    ["uuid"] = node.Uuid, ["domain_resolver"] = "bootstrap",
                    ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = node.Host },
                    ["transport"] = new JsonObject
                    {
                        ["type"] = "ws", ["path"] = node.Path,
                        ["headers"] = new JsonObject { ["Host"] = node.Host },
                    },
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true, ["default_domain_resolver"] = "local",
                ["rules"] = new JsonArray(new JsonObject
                    {
                        ["ip_cidr"] = new JsonArray("172.18.0.2/32"),
                        ["port"] = 53, ["action"] = "hijack-dns",
                    }, new JsonObject { ["action"] = "sniff" }),
                ["final"] = "tunnel",
            },
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }
}

/// <summary>Messages between the app and the tunnel.</summary>
public sealed record ControlRequest(
    [property: JsonPropertyName("cmd")] string Command,
    [property: JsonPropertyName("domains")] IReadOnlyList<string>? Domains = null,
    [property: JsonPropertyName("node")] Node? Node = null);

/// <summary>The tunnel's answer: <c>open</c>, <c>opening</c>, <c>closed</c> or <c>failed</c>, why, and since when open.</summary>
public sealed record ControlResponse(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("since")] DateTimeOffset? Since = null);
