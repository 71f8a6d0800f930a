/*
 * Runs the launcher as a chain of steps. On load, StartAsync checks the server, may install a
 * newer launcher and restart, sets up the embedded browser once, signs in, syncs the game files,
 * and then Ready makes the button run PlayAsync. Every button action goes through RunAsync, which
 * turns a failure into Fail and stores the failed step in _primary, so "Try again" repeats exactly
 * that step. Busy, Ready and Fail share the status text, progress bar and button. The _closing
 * token is cancelled when the window closes, and a cancellation from it is never shown as an
 * error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Game.Net;
using Microsoft.Web.WebView2.Core;
using Velopack;

namespace Game.Launcher;

/// <summary>The launcher window: sign in, keep the game and itself up to date, launch the game.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A per-user folder that holds the game files and the embedded browser's profile, and that the
    /// crash message points into.
    /// </summary>
    private static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "stonksgame");

    /// <summary>Where the game's files live.</summary>
    private static readonly string GameDirectory = Path.Combine(DataDirectory, "game");

    /// <summary>The website's news page.</summary>
    private const string NewsPath = "/news";

    /// <summary>
    /// Null when Program found no usable URL. StartAsync stops before anything uses it, so the
    /// later `_server!` uses depend on StartAsync having got past that check.
    /// </summary>
    private readonly Uri? _server;

    /// <summary>
    /// One client is shared by the login, the manifest fetch and the file sync. The two-minute
    /// timeout applies to each request.
    /// </summary>
    private readonly HttpClient _http;

    private readonly CancellationTokenSource _closing = new();

    /// <summary>This launcher's own version, without build metadata.</summary>
    private readonly string _launcherVersion =
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "dev";

    /// <summary>
    /// Created in SignInAsync and reused by sign-out, which runs only after a sign-in has created
    /// them.
    /// </summary>
    private RefreshTokenStore? _store;
    private DesktopLogin? _login;
    /// <summary>
    /// Null until the first sync finishes, which keeps the game part out of the version line.
    /// </summary>
    private string? _gameVersion;

    /// <summary>Whatever the button should do next: start, play, or retry.</summary>
    private Func<Task> _primary;

    private CancellationToken Stopping => _closing.Token;

    public MainWindow(Uri? server)
    {
        _server = server;
        // Decompression of every supported encoding is on, so the server may send compressed
        // responses.
        _http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromMinutes(2),
        };
        // Starting with StartAsync means a press before startup has finished runs the full start
        // sequence.
        _primary = StartAsync;

        InitializeComponent();
        ShowVersions();
        // The window handle exists only from SourceInitialized on, so the title bar can't be
        // changed earlier.
        SourceInitialized += (_, _) => UseDarkTitleBar();
        Loaded += async (_, _) => await RunAsync(StartAsync);
        Closed += (_, _) => _closing.Cancel();
    }

    /// <summary>Signs in, updates, and leaves the launcher ready to play.</summary>
    private async Task StartAsync()
    {
        if (_server is null)
        {
            Fail("No server is set: server.txt beside the launcher is missing or not a URL.", StartAsync);
            return;
        }
        if (await UpdateLauncherAsync()) return; // restarts into the new version

        // Sign-out runs StartAsync again, and this check keeps the browser from being set up and
        // its handlers from being added a second time.
        if (Web.CoreWebView2 is null)
        {
            // A separate profile folder keeps the website's login cookies between runs; sign-out
            // deletes them.
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(DataDirectory, "launcher-web"));
            await Web.EnsureCoreWebView2Async(environment);
            var web = Web.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.UserAgent += " stonksgame-launcher";
            // Links open in the player's browser, never as new windows here.
            web.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled stops the new window. Only absolute http or https
                // links reach the shell, and any other link is dropped.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var link) && link.Scheme is "https" or "http")
                    Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            };
            // A page titled "Patch notes - stonksgame" is shown as "Patch notes".
            web.DocumentTitleChanged += (_, _) =>
                WebTitle.Text = web.DocumentTitle.Replace(" - stonksgame", "");
            // The panel hides when the news page fails to load; other pages leave it as it is.
            web.NavigationCompleted += (_, e) =>
            {
                if (Uri.TryCreate(web.Source, UriKind.Absolute, out var shown) && shown.AbsolutePath == NewsPath)
                    WebPanel.Visibility = e.IsSuccess ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        // Ready runs only if both sign-in and the update succeed. A throw from either goes to
        // RunAsync, which makes StartAsync the retry.
        await SignInAsync();
        await UpdateGameAsync();
        Ready();
    }

    /// <summary>Installs a newer launcher if one is out; true means the window is closing.</summary>
    private async Task<bool> UpdateLauncherAsync()
    {
        // The relative path is added to the server's own path, because the server URI always ends
        // in "/".
        var manager = new UpdateManager(
            new Uri(_server!, "download/launcher").AbsoluteUri);
        if (!manager.IsInstalled) return false; // not an installed copy

        Busy("Checking for launcher updates...");
        try
        {
            // The check is capped at 15 seconds. The TimeoutException that follows is caught
            // below, so a slow server doesn't hold up play.
            var update = await manager.CheckForUpdatesAsync().WaitAsync(TimeSpan.FromSeconds(15), Stopping);
            if (update is null) return false;

            Busy($"Updating the launcher to {update.TargetFullRelease.Version}...");
            // Velopack reports 0 to 100 off the UI thread, so the value is scaled to the bar's 0
            // to 1 and marshalled with Dispatcher.Invoke.
            await manager.DownloadUpdatesAsync(update,
                percent => Dispatcher.Invoke(() => ShowProgress(percent / 100.0)), Stopping);
            manager.ApplyUpdatesAndRestart(update);
            return true;
        }
        catch (Exception failed) when (failed is not OperationCanceledException || !Stopping.IsCancellationRequested)
        {
            // An update we cannot take (offline, no write access) is never worth blocking play.
            Trace.WriteLine("Launcher update failed, this version runs: " + failed.Message);
            return false;
        }
    }

    /// <summary>Signs in on the website when there is no login on this computer yet.</summary>
    private async Task SignInAsync()
    {
        _store = new RefreshTokenStore(RefreshTokenStore.DefaultDirectory, _server!);
        // The authorize callback runs on the UI thread and shows the browser panel on the login
        // page. The player has up to an hour to finish there.
        _login = new DesktopLogin(_http, _server!,
            authorize: open => Dispatcher.InvokeAsync(() =>
            {
                ShowSignIn();
                Web.CoreWebView2.Navigate(open.AbsoluteUri);
            }).Task,
            timeout: TimeSpan.FromHours(1));

        Busy("Signing in...");
        var account = await OnlineAccount.SignInAsync(_login, _store,
            message => Trace.WriteLine(message), Stopping);
        ShowHome(account.DisplayName, account.PlayerId);
    }

    /// <summary>Downloads whatever is newer than what is installed.</summary>
    private async Task UpdateGameAsync()
    {
        Busy("Checking the game files...");
        // The trailing slash makes this URI a directory base, so relative file paths resolve
        // beneath "game/".
        var feed = new Uri(_server!, "download/game/");
        var manifest = await GameInstall.FetchManifestAsync(_http, feed, Stopping);
        // Progress captures the UI thread's context here, so reports from the sync on the thread
        // pool update the bar safely; for example, 0.456 is shown as 46%.
        var progress = new Progress<double>(share =>
        {
            ShowProgress(share);
            Status.Text = $"Downloading stonksgame {manifest.Version}... {share:P0}";
        });
        // Task.Run keeps the file work off the UI thread.
        await Task.Run(() => GameInstall.SyncAsync(_http, feed, manifest, GameDirectory, progress, Stopping), Stopping);
        // Recorded only after the sync completes, so an interrupted download leaves the old
        // version shown.
        _gameVersion = manifest.Version;
        ShowVersions();
    }

    /// <summary>Updates the game, then starts it and waits until it closes.</summary>
    private async Task PlayAsync()
    {
        // Syncing before every launch installs an update that was published while the launcher
        // stayed open.
        await UpdateGameAsync();
        Busy("Starting the game...");

        var start = new ProcessStartInfo(Path.Combine(GameDirectory, "Game.Client.exe"))
        {
            WorkingDirectory = GameDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("--online");
        start.ArgumentList.Add("--backend");
        // The server is passed without its trailing slash.
        start.ArgumentList.Add(_server!.AbsoluteUri.TrimEnd('/'));
        // A null process becomes an IOException, which RunAsync shows with PlayAsync as the retry.
        using var game = Process.Start(start)
            ?? throw new IOException("The game did not start.");

        Busy("Playing. The launcher waits here until the game ends.");
        Progress.Visibility = Visibility.Hidden;
        WindowState = WindowState.Minimized;
        // If the window closes, the wait is cancelled and RunAsync ignores it; otherwise the
        // window is restored once the game exits.
        await game.WaitForExitAsync(Stopping);
        WindowState = WindowState.Normal;
        Activate();
        ShowNews();
        var code = game.ExitCode;
        // Exit code 0 gives the normal Ready text, 2 gives the graphics-driver hint, and any other
        // code gives its number with the crash folder.
        Ready(code switch
        {
            0 => null,
            2 => "Your graphics card or driver lacks a Vulkan feature the game needs. Updating the graphics driver may help.",
            _ => $"The game ended with an error (code {code}). If it keeps happening, sign out and in again, or tell us in the bug report " +
                 $"from the game's pause menu. Crash files: {Path.Combine(DataDirectory, "crashes")}"
        });
    }

    /// <summary>
    /// This async void handler relies on RunAsync catching every error except cancellation on
    /// close.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e) => await RunAsync(_primary);

    private async void SignOut_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // A disabled Play button means a step is still running, so sign-out waits for it to end.
        if (!PlayButton.IsEnabled) return;
        Busy("Signing out...");
        try
        {
            // A failed sign-out on the website is ignored, so the local cleanup below still runs.
            await OnlineAccount.SignOutAsync(_login!, _store!, Stopping);
        }
        catch (OnlineLoginException)
        {
        }
        // Clearing the cookies ends the website session in the embedded browser, so the next
        // sign-in asks again.
        Web.CoreWebView2.CookieManager.DeleteAllCookies();
        AccountPanel.Visibility = SignOutButton.Visibility = WebPanel.Visibility = Visibility.Collapsed;
        // Sign-in, the update check and the sync all run again as if the launcher had just opened.
        await StartAsync();
    });

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Runs a step and turns any failure into Fail with that same step as the retry. Login failures
    /// also get a hint about server.txt.
    /// </summary>
    private async Task RunAsync(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception failed) when (failed is not OperationCanceledException || !Stopping.IsCancellationRequested)
        {
            Trace.WriteLine(failed);
            Fail(failed is OnlineLoginException
                ? $"{failed.Message} Try again, or check the server address in server.txt."
                : failed.Message, step);
        }
    }

    /// <summary>
    /// Disabling the button stops a second step from starting while one runs.
    /// </summary>
    private void Busy(string status)
    {
        Status.Text = status;
        Status.Foreground = (Brush)FindResource("Soft");
        Progress.Value = 0;
        Progress.Visibility = EnterHint.Visibility = Visibility.Hidden;
        PlayButton.IsEnabled = false;
    }

    private void ShowProgress(double share)
    {
        Progress.Visibility = Visibility.Visible;
        Progress.Value = share;
    }

    /// <summary>
    /// With a problem, the message is shown in the warning colour, but Play stays enabled.
    /// </summary>
    private void Ready(string? problem = null)
    {
        _primary = PlayAsync;
        PlayButton.Content = "Play";
        PlayButton.IsEnabled = true;
        Progress.Visibility = Visibility.Collapsed;
        EnterHint.Visibility = Visibility.Visible;
        Status.Text = problem ?? $"Ready. stonksgame {_gameVersion} is installed.";
        Status.Foreground = (Brush)FindResource(problem is null ? "Soft" : "EmberText");
    }

    private void Fail(string message, Func<Task> retry)
    {
        _primary = retry;
        PlayButton.Content = "Try again";
        PlayButton.IsEnabled = true;
        Progress.Visibility = EnterHint.Visibility = Visibility.Hidden;
        Status.Text = message;
        Status.Foreground = (Brush)FindResource("EmberText");
    }

    private void ShowSignIn()
    {
        AccountPanel.Visibility = SignOutButton.Visibility = Visibility.Collapsed;
        WebPanel.Visibility = Visibility.Visible;
        Status.Text = "Sign in, or create an account, to play.";
    }

    /// <summary>
    /// The panel stays collapsed until the news page loads successfully; the NavigationCompleted
    /// handler shows it.
    /// </summary>
    private void ShowHome(string? name, string? playerId)
    {
        WebPanel.Visibility = Visibility.Collapsed;
        ShowNews();
        AccountName.Text = name ?? "a player";
        AccountId.Text = playerId ?? "";
        // A missing name reads "a player", and a missing ID hides its row.
        AccountIdRow.Visibility = playerId is null ? Visibility.Collapsed : Visibility.Visible;
        AccountPanel.Visibility = SignOutButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Needs CoreWebView2, which exists only after StartAsync has set it up.
    /// </summary>
    private void ShowNews() => Web.CoreWebView2.Navigate(new Uri(_server!, NewsPath).AbsoluteUri);

    private void ShowVersions() =>
        Versions.Text = "Launcher " + _launcherVersion + (_gameVersion is null ? "" : "  ·  Game " + _gameVersion);

    private void UseDarkTitleBar()
    {
        // The attribute value is passed as a 4-byte int, so the size argument is 4.
        const int DwmUseImmersiveDarkMode = 20;
        int dark = 1;
        DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, DwmUseImmersiveDarkMode, ref dark, 4);
    }

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
