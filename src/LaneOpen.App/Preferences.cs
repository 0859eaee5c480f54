/*
 * Stores only the ids of disabled services, as a JSON array. The enabled set is every given
 * service id minus that list, so a service that appears later starts out enabled. The file is read
 * again on every call.
 */
using System.IO;
using System.Text.Json;
using LaneOpen.Core;

namespace LaneOpen.App;

/// <summary>Per-service toggles kept in %APPDATA%\LaneOpen\preferences.json (TECH.md §7.3).</summary>
public sealed class Preferences
{
    readonly string _path;

    public Preferences(string? path = null)
        => _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LaneOpen", "preferences.json");

    HashSet<string> Disabled()
    {
        try
        {
            // The fallback also covers a file whose content is JSON null.
            return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, unreadable or malformed file counts as nothing disabled.
            return new();
        }
    }

    public HashSet<string> EnabledServices(IEnumerable<Service> services)
        => services.Select(s => s.Id).Except(Disabled()).ToHashSet();

    public void SetEnabled(string id, bool enabled)
    {
        var disabled = Disabled();
        if (enabled) disabled.Remove(id); else disabled.Add(id);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The ids are written in sorted order. For example, disabling "x" when no file exists
        // writes ["x"].
        File.WriteAllText(_path, JsonSerializer.Serialize(disabled.Order()));
    }
}
