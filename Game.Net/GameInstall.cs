/*
 * Keeps the game folder in step with the files the backend publishes under {server}/download/game/.
 * The feed holds manifest.json, which names the version and every file with its size and SHA-256,
 * and the files themselves at their relative paths. SyncAsync hashes what is on disk and fetches
 * only the files that are missing or differ. Each one is written to a ".part" file beside its place,
 * checked against the manifest, and only then moved over the old one, so a cancelled or failed
 * download never leaves a half-written file where the game looks for it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Game.Net;

/// <summary>One published file: its path relative to the game folder with "/" between parts, its size, and its SHA-256 in hex.</summary>
public sealed record GameFile(string Path, long Size, string Sha256);

/// <summary>What the backend publishes as the game: a version to show and the files that make it up.</summary>
public sealed record GameManifest(string Version, IReadOnlyList<GameFile> Files);

/// <summary>Reads the backend's game manifest and brings a local folder up to date with it.</summary>
public static class GameInstall
{
    /// <summary>The manifest's name under the feed; JSON with camelCase names.</summary>
    public const string ManifestName = "manifest.json";

    /// <summary>Reads <see cref="ManifestName"/> from the feed, a URI ending in "/".</summary>
    public static async Task<GameManifest> FetchManifestAsync(HttpClient http, Uri feed, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(feed);
        return await http.GetFromJsonAsync<GameManifest>(new Uri(feed, ManifestName), cancellationToken)
            ?? throw new InvalidDataException("The game manifest is empty.");
    }

    /// <summary>
    /// Downloads the files of <paramref name="manifest"/> that are missing from
    /// <paramref name="directory"/> or differ from it. Progress is the share of the bytes to fetch
    /// that has arrived, from 0 to 1; files not in the manifest are left alone.
    /// </summary>
    public static async Task SyncAsync(HttpClient http, Uri feed, GameManifest manifest, string directory,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrEmpty(directory);

        var root = Path.GetFullPath(directory);
        var stale = new List<(GameFile File, string Target)>();
        foreach (var file in manifest.Files)
        {
            var target = Path.GetFullPath(Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!await MatchesAsync(target, file, cancellationToken))
                stale.Add((file, target));
        }

        long total = stale.Sum(entry => entry.File.Size), done = 0;
        progress?.Report(total == 0 ? 1 : 0);
        var buffer = new byte[81920];
        foreach (var (file, target) in stale)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var part = target + ".part";
            try
            {
                // Each part of the path is escaped, so names with spaces or '#' still resolve under the feed.
                var source = new Uri(feed, string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString)));
                using (var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                    int read;
                    while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        done += read;
                        progress?.Report(Math.Min(1, (double)done / total));
                    }
                }
                if (!await MatchesAsync(part, file, cancellationToken))
                    throw new InvalidDataException($"{file.Path} arrived different from the game manifest.");
                File.Move(part, target, overwrite: true);
            }
            catch
            {
                File.Delete(part);
                throw;
            }
        }
        progress?.Report(1);
    }

    /// <summary>True when the file exists with the manifest's size and hash.</summary>
    private static async Task<bool> MatchesAsync(string path, GameFile file, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != file.Size) return false;
        await using var stream = info.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
