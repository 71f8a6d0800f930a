using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Game.Net;

namespace Game.Tests;

public sealed class LauncherTests : IDisposable
{
    private readonly string _published = Directory.CreateTempSubdirectory("published").FullName;
    private readonly string _installed = Directory.CreateTempSubdirectory("installed").FullName;
    private readonly HttpListener _server = new();
    private readonly Counting _counting = new();
    private readonly HttpClient _http;
    private readonly Uri _feed;

    public LauncherTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _ = Task.Run(ServeAsync);
        _feed = new Uri($"http://127.0.0.1:{port}/download/game/");
        _http = new HttpClient(_counting);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Close();
        Directory.Delete(_published, true);
        Directory.Delete(_installed, true);
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            var context = await _server.GetContextAsync();
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath["/download/game/".Length..]);
            var bytes = path == GameInstall.ManifestName
                ? JsonSerializer.SerializeToUtf8Bytes(Manifest(), JsonSerializerOptions.Web)
                : await File.ReadAllBytesAsync(Path.Combine(_published, path));
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private GameManifest Manifest() => new("1.2.0", Directory.GetFiles(_published, "*", SearchOption.AllDirectories)
        .Select(file => new GameFile(Path.GetRelativePath(_published, file).Replace('\\', '/'), new FileInfo(file).Length,
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))))).ToArray());

    private void Publish(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_published, path))!);
        File.WriteAllBytes(Path.Combine(_published, path), content);
    }

    private async Task<List<double>> SyncAsync(GameManifest? manifest = null, CancellationTokenSource? cancelMidway = null)
    {
        var shares = new Recorder(cancelMidway);
        _counting.Files = 0;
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
        Assert.Equal(2, _counting.Files);
        Assert.Equal(shares.Order(), shares);
        Assert.Equal(1, shares[^1]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_published, "data/world map.bin")), File.ReadAllBytes(Path.Combine(_installed, "data", "world map.bin")));

        await SyncAsync();
        Assert.Equal(0, _counting.Files);

        Publish("data/world map.bin", [4, 5, 6]);
        await SyncAsync();
        Assert.Equal(1, _counting.Files);
        Assert.Equal([4, 5, 6], File.ReadAllBytes(Path.Combine(_installed, "data", "world map.bin")));
    }

    [Fact]
    public async Task L4_CancelledOrWrongDownloadLeavesNoPartialFile()
    {
        Publish("Game.Client.exe", RandomNumberGenerator.GetBytes(2_000_000));
        var target = Path.Combine(_installed, "Game.Client.exe");
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SyncAsync(cancelMidway: cancel));
        Assert.Empty(Directory.GetFiles(_installed));

        // A file that arrives other than the manifest says is not moved into place.
        var manifest = await GameInstall.FetchManifestAsync(_http, _feed);
        Publish("Game.Client.exe", [9]);
        await Assert.ThrowsAsync<InvalidDataException>(() => SyncAsync(manifest));
        Assert.Empty(Directory.GetFiles(_installed));

        // A path climbing out of the game folder is refused before anything is fetched.
        await Assert.ThrowsAsync<InvalidDataException>(() => SyncAsync(manifest with { Files = [new("../evil.dll", 1, "00")] }));
        Assert.Equal(0, _counting.Files);
    }

    /// <summary>Records every share as it is reported, on the reporting thread; may cancel once part of a file is in.</summary>
    private sealed class Recorder(CancellationTokenSource? cancelMidway) : IProgress<double>
    {
        public List<double> Shares { get; } = [];

        public void Report(double value)
        {
            Shares.Add(value);
            if (value is > 0 and < 1) cancelMidway?.Cancel();
        }
    }

    /// <summary>Counts the file requests, not the manifest's.</summary>
    private sealed class Counting() : DelegatingHandler(new HttpClientHandler())
    {
        public int Files;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (!request.RequestUri!.AbsolutePath.EndsWith(GameInstall.ManifestName))
                Files++;
            return response;
        }
    }
}
