using System.IO;
using System.Text.Json;

namespace LaneOpen.App;

/// <summary>The signed-in account and its device token, kept in %APPDATA%\LaneOpen\account.json.</summary>
public sealed class TokenStore
{
    readonly string _path;

    public TokenStore(string? path = null)
        => _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LaneOpen", "account.json");

    /// <summary>The stored account, or null when there is none or it cannot be read.</summary>
    public (string email, string token)? Read()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path));
            return saved is not null && saved.TryGetValue("email", out var email) && saved.TryGetValue("token", out var token)
                ? (email, token) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string email, string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Dictionary<string, string> { ["email"] = email, ["token"] = token }));
    }

    public void Clear() => File.Delete(_path);
}
