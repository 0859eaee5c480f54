using System.Text.Json;

namespace LaneOpen.Core;

/// <summary>The control pipe's wire form, one JSON line each way, and the node check both ends apply.</summary>
public static class LaneControl
{
    /// <summary>One line of JSON.</summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value);

    /// <summary>The message on the line, or null when the line is not JSON.</summary>
    public static T? Deserialize<T>(string line) where T : class
    {
        // Only JsonException is caught. Any other exception from the serializer reaches the
        // caller.
        try
        {
            return JsonSerializer.Deserialize<T>(line);
        }
        catch (JsonException)
        {
            // A text line such as "Access denied" lands here and becomes null, not an exception.
            return null;
        }
    }

    /// <summary>A node is only dialled when its host is a DNS name, its uuid a GUID and its path absolute.</summary>
    public static bool IsAcceptableNode(Node node) =>
        Uri.CheckHostName(node.Host) == UriHostNameType.Dns && Guid.TryParse(node.Uuid, out _) && node.Path is ['/', ..];
}
