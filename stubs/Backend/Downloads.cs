/*
 * The stand-in backend's pages for the launcher (part of the backend stand-in, see Program.cs):
 * /download/game/ serves the folder Backend:GameFolder with manifest.json computed from it on
 * every request (version Backend:GameVersion, each file's size and SHA-256), so a file dropped in
 * or changed there is what the launcher fetches next. /download/launcher/ serves the folder
 * Backend:LauncherFolder as is, as Velopack's feed (the output of vpk pack); while it holds no
 * releases.{channel}.json it answers an empty feed, so the launcher finds no update. /news is a
 * plain page titled "News - stonksgame". Relative folders are taken from the working directory.
 */
using System.Security.Cryptography;
using Game.Net;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;

/// <summary>The download settings, section Backend.</summary>
public sealed record DownloadSettings
{
    public string GameFolder { get; init; } = "downloads/game";
    public string GameVersion { get; init; } = "dev";
    public string LauncherFolder { get; init; } = "downloads/launcher";
}

public static class Downloads
{
    private const string GamePath = "/download/game", LauncherPath = "/download/launcher";

    /// <summary>Adds the game files, the launcher's update feed and the news page.</summary>
    public static void MapDownloads(this WebApplication app)
    {
        var settings = app.Configuration.GetSection("Backend").Get<DownloadSettings>() ?? new();
        var game = Directory.CreateDirectory(Path.GetFullPath(settings.GameFolder)).FullName;
        var launcher = Directory.CreateDirectory(Path.GetFullPath(settings.LauncherFolder)).FullName;

        app.MapGet($"{GamePath}/{GameInstall.ManifestName}", () => new GameManifest(settings.GameVersion,
            Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(file =>
            {
                using var stream = File.OpenRead(file);
                return new GameFile(Path.GetRelativePath(game, file).Replace('\\', '/'), stream.Length,
                    Convert.ToHexStringLower(SHA256.HashData(stream)));
            }).ToArray()));

        app.MapGet(LauncherPath + "/releases.{channel}.json", (string channel) =>
            File.Exists(Path.Combine(launcher, $"releases.{channel}.json"))
                ? Results.File(Path.Combine(launcher, $"releases.{channel}.json"), "application/json")
                : Results.Text("""{"Assets":[]}""", "application/json"));

        // Endpoints come first, so the static files answer only the paths mapped nowhere above.
        foreach (var (path, folder) in new[] { (GamePath, game), (LauncherPath, launcher) })
            app.UseStaticFiles(new StaticFileOptions
            {
                RequestPath = path,
                FileProvider = new PhysicalFileProvider(folder, ExclusionFilters.None),
                ServeUnknownFileTypes = true,
            });

        app.MapGet("/news", () => Results.Content("""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>News - stonksgame</title></head>
            <body><h1>News</h1><p>Nothing new yet: this is the stand-in backend.</p></body></html>
            """, "text/html"));
    }
}
