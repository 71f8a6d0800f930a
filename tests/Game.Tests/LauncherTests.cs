/*
 * Checks that the game install sync downloads only new or changed files and never replaces an
 * installed file with a partial or mismatched download. The backend built by BackendStandIn.Create
 * serves the files written into the published folder. Each test publishes files and then calls
 * SyncAsync, which fetches the manifest unless one is passed in, runs GameInstall.SyncAsync into
 * the installed folder, and returns the progress shares that Recorder collected. The Counting
 * handler sits under the shared HttpClient and counts every non-manifest request, so a test can
 * tell how many files one sync downloaded. InitializeAsync must run before any helper, because it
 * starts the backend and builds _feed and _http.
 */
using System.Security.Cryptography;
using Game.Net;
using Microsoft.AspNetCore.Builder;

namespace Game.Tests;

/// <summary>L4 against the backend stand-in on 127.0.0.1, which serves a temporary folder as the game.</summary>
public sealed class LauncherTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root. It
    /// holds the published folder, the installed folder and the key file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("launcher").FullName;
    private readonly string _published, _installed;
    /// <summary>
    /// The same handler instance stays inside _http for the whole test, so its Files counter sees
    /// every request the sync makes.
    /// </summary>
    private readonly Counting _counting = new();
    private WebApplication _backend = null!;
    private HttpClient _http = null!;
    private Uri _feed = null!;

    public LauncherTests()
    {
        _published = Path.Combine(_dir, "published");
        _installed = Path.Combine(_dir, "installed");
    }

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port. The real address is read back from
        // Urls once the backend has started.
        _backend = BackendStandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            $"--Backend:ServerKeyFile={Path.Combine(_dir, "server.key")}",
            $"--Backend:GameFolder={_published}", "--Backend:GameVersion=1.2.0"]);
        await _backend.StartAsync();
        // Urls is read only after StartAsync, so it carries the bound port rather than 0.
        _feed = new Uri(new Uri(_backend.Urls.First()), "download/game/");
        _http = new HttpClient(_counting);
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _backend.DisposeAsync();
        // The recursive delete removes the published files, the installed files and the key file
        // together.
        Directory.Delete(_dir, true);
    }

    private void Publish(string path, byte[] content)
    {
        // Creates the parent folders for nested paths such as "data/world map.bin".
        // GetDirectoryName returns null only for a root, which a combined path never is.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_published, path))!);
        File.WriteAllBytes(Path.Combine(_published, path), content);
    }

    private async Task<List<double>> SyncAsync(GameManifest? manifest = null, CancellationTokenSource? cancelMidway = null)
    {
        var shares = new Recorder(cancelMidway);
        // Resetting the counter here means the count after the call covers only this sync's
        // requests.
        _counting.Files = 0;
        // A manifest passed in is used as-is, so a test can sync against a manifest older than the
        // files now published.
        await GameInstall.SyncAsync(_http, _feed, manifest ?? await GameInstall.FetchManifestAsync(_http, _feed), _installed, shares, cancelMidway?.Token ?? default);
        return shares.Shares;
    }

    [Fact]
    public async Task L4_SyncFetchesWhatIsMissingOrChangedOnly()
    {
        Publish("Game.Client.exe", RandomNumberGenerator.GetBytes(300_000));
        Publish("data/world map.bin", [1, 2, 3]);

        Assert.Equal("1.2.0", (await GameInstall.FetchManifestAsync(_http, _feed)).Version);
        var shares = await SyncAsync();
        // Two files were published, so there are two file requests.
        Assert.Equal(2, _counting.Files);
        // Order() sorts ascending, so this equality holds only if the shares were reported in
        // non-decreasing order.
        Assert.Equal(shares.Order(), shares);
        Assert.Equal(1, shares[^1]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_published, "data/world map.bin")), File.ReadAllBytes(Path.Combine(_installed, "data", "world map.bin")));

        // A second sync with nothing changed must request no files, so the installed copies are
        // compared before anything is downloaded.
        await SyncAsync();
        Assert.Equal(0, _counting.Files);

        // The old and new contents are both three bytes long, so the sync detects the change by
        // more than file length.
        Publish("data/world map.bin", [4, 5, 6]);
        await SyncAsync();
        Assert.Equal(1, _counting.Files);
        Assert.Equal([4, 5, 6], File.ReadAllBytes(Path.Combine(_installed, "data", "world map.bin")));
    }

    [Fact]
    public async Task L4_CancelledOrWrongDownloadLeavesTheOldFileInPlace()
    {
        var installed = Path.Combine(_installed, "Game.Client.exe");
        Publish("Game.Client.exe", [1]);
        await SyncAsync();

        // Two million random bytes replace the one-byte file. Recorder cancels the sync as soon as
        // a share strictly between 0 and 1 is reported.
        Publish("Game.Client.exe", RandomNumberGenerator.GetBytes(2_000_000));
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SyncAsync(cancelMidway: cancel));
        // The installed folder still holds only the old file, so no partial download is left
        // behind.
        Assert.Equal([installed], Directory.GetFiles(_installed));
        Assert.Equal([1], File.ReadAllBytes(installed));

        // A file that arrives other than the manifest says is not moved into place.
        var manifest = await GameInstall.FetchManifestAsync(_http, _feed);
        // The manifest above describes the two-million-byte file. The backend now serves one byte
        // instead, so the download does not match the manifest it is checked against.
        Publish("Game.Client.exe", [9]);
        await Assert.ThrowsAsync<InvalidDataException>(() => SyncAsync(manifest));
        Assert.Equal([installed], Directory.GetFiles(_installed));
        Assert.Equal([1], File.ReadAllBytes(installed));
    }

    /// <summary>Records every share as it is reported, on the reporting thread; may cancel once part of a file is in.</summary>
    private sealed class Recorder(CancellationTokenSource? cancelMidway) : IProgress<double>
    {
        public List<double> Shares { get; } = [];

        public void Report(double value)
        {
            Shares.Add(value);
            // Shares of exactly 0 or 1 never cancel. Cancel may run for several shares, and
            // repeated Cancel calls on a CancellationTokenSource have no further effect.
            if (value is > 0 and < 1) cancelMidway?.Cancel();
        }
    }

    /// <summary>Counts the file requests, not the manifest's.</summary>
    private sealed class Counting() : DelegatingHandler(new HttpClientHandler())
    {
        public int Files;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The count goes up only after the response arrives, so a request that throws is not
            // counted. Manifest requests are recognised by the path ending with
            // GameInstall.ManifestName.
            var response = await base.SendAsync(request, cancellationToken);
            if (!request.RequestUri!.AbsolutePath.EndsWith(GameInstall.ManifestName))
                Files++;
            return response;
        }
    }
}
