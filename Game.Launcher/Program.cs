/*
 * Lets Velopack handle its install hooks, then opens MainWindow with the backend's URL. A missing
 * or invalid address gives null, which the window reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Velopack;

namespace Game.Launcher;

/// <summary>Starts the launcher against the server given by --server, or else by server.txt beside the executable.</summary>
internal static class Program
{
    private const string ServerFileName = "server.txt";

    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack handles its install and uninstall hooks; a normal run falls straight through.
        VelopackApp.Build().Run();

        return new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new MainWindow(Server(args)));
    }

    /// <summary>The backend's URL, or null when there is none to use.</summary>
    private static Uri? Server(string[] args)
    {
        var flag = Array.IndexOf(args, "--server");
        // A "--server" with no value after it is ignored.
        var address = flag >= 0 && flag + 1 < args.Length ? args[flag + 1] : null;
        var file = Path.Combine(AppContext.BaseDirectory, ServerFileName);
        if (address is null && File.Exists(file))
            address = File.ReadLines(file).FirstOrDefault(line => line.Trim().Length > 0);
        // Trailing slashes are trimmed and exactly one is added, so "x" and "x/" both become "x/".
        // Empty input and schemes other than http or https give null.
        return Uri.TryCreate(address?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var server)
            && server.Scheme is "https" or "http"
                ? server
                : null;
    }
}
