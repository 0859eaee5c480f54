using System.Net.Http;

namespace LaneOpen.Core;

/// <summary>Keeps the newest signed feed wherever it came from: cache on disk, running state online.
/// Construction is synchronous and offline-tolerant; refreshing reaches the network.</summary>
public sealed class CatalogStore
{
    private readonly string? _cachePath;
    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly IReadOnlyList<Uri> _urls;
    private readonly Fetch _fetch;

    public IReadOnlyList<Service> Services { get; private set; }
    public int Version { get; private set; }

    public CatalogStore(string? cachePath, IReadOnlyDictionary<string, string>? keys = null,
        IReadOnlyList<Uri>? urls = null, Fetch? fetch = null)
    {
        _cachePath = cachePath;
        _keys = keys ?? Shared.FeedKeys;
        _urls = urls ?? Shared.FeedUrls;
        _fetch = fetch ?? DownloadAsync;
        // Set before the cache read so Services is never null; Version stays 0 if the cache is
        // skipped.
        Services = Catalog.Bundled;

        // Best effort: an unreadable cache just means the bundled catalog until the first successful refresh.
        try
        {
            if (cachePath is not null && File.Exists(cachePath))
            {
                // A minimum version of 0 accepts any signed cache, whatever its version.
                var cached = FeedVerifier.Verify(File.ReadAllBytes(cachePath), _keys, 0);
                Services = cached.Services;
                Version = cached.Version;
            }
        }
        catch (Exception e) when (e is FeedException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Fetches newer feeds and keeps the best verified one offered; true when the service set changed.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        foreach (var url in _urls)
        {
            byte[] bytes;
            Feed feed;
            try
            {
                bytes = await _fetch(url, ct);
                // Passing the current Version lets the verifier refuse a feed older than the one
                // held.
                feed = FeedVerifier.Verify(bytes, _keys, Version);
            }
            // Tampered, downgraded or unreachable from here: another mirror may still be good.
            catch (Exception e) when (e is FeedException or HttpRequestException or IOException or TaskCanceledException) { continue; }

            // Compared before overwriting. A newer version with identical services still reports
            // false.
            var changed = !feed.Services.SequenceEqual(Services);
            Services = feed.Services;
            Version = feed.Version;

            // A failed cache write keeps the in-memory update; only the next start loses it.
            try
            {
                if (_cachePath is not null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
                    // Writing beside the target and then moving means a crash never leaves a
                    // half-written cache.
                    var temp = _cachePath + ".tmp";
                    await File.WriteAllBytesAsync(temp, bytes, ct);
                    File.Move(temp, _cachePath, overwrite: true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The first feed that verifies wins; later mirrors are not tried.
            return changed;
        }
        return false;
    }

    /// <summary>Fetches a feed's raw bytes. Injectable so refresh logic is testable offline.</summary>
    public delegate Task<byte[]> Fetch(Uri url, CancellationToken ct);

    /// <summary>Default fetcher: a short-lived client, bounded in time and response size.</summary>
    private static async Task<byte[]> DownloadAsync(Uri url, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 1_000_000 };
        using var response = await http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
}
