/*
 * Keeps one refresh token per backend origin, and Load, Save and Delete all branch on the platform
 * in the same way, so callers need no platform checks. On Windows the token is DPAPI-sealed for
 * the current user and stored in a file named from a hash of the origin. Elsewhere it lives only
 * in a field of this instance.
 */
using System.Security.Cryptography;
using System.Text;

namespace Game.Net;

/// <summary>
/// Backend refresh tokens keyed by origin. Windows persists them DPAPI-sealed under the per-user
/// data directory, readable and writable by this account only. Other platforms hold the token until exit,
/// costing one re-login per launch.
/// </summary>
public sealed class RefreshTokenStore
{
    /// <summary>
    /// Passed to both Protect and Unprotect; if it changed, existing files would fail to unseal and
    /// Load would delete them.
    /// </summary>
    private static readonly byte[] Entropy = "stonksgame refresh token"u8.ToArray();
    private string? _memory;

    public RefreshTokenStore(string directory, Uri backend)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentNullException.ThrowIfNull(backend);
        string origin = backend.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(origin));
        // Keeps the first 16 hex characters, which are 8 bytes of the SHA-256 hash, giving a name
        // like refresh-<16 hex>.bin.
        FilePath = Path.Combine(directory, "refresh-" + Convert.ToHexStringLower(hash)[..16] + ".bin");
    }

    /// <summary>Where the game keeps things: <c>%LOCALAPPDATA%\stonksgame\auth</c> on desktop.</summary>
    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "stonksgame", "auth");
    public static bool Persists => OperatingSystem.IsWindows();
    public string FilePath { get; }

    public string? Load()
    {
        // Off Windows this is null until Save is called, and again after Delete.
        if (!OperatingSystem.IsWindows()) return _memory;
        byte[] sealed_;
        try { sealed_ = File.ReadAllBytes(FilePath); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(sealed_, Entropy, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            // The file can no longer be unsealed by this account; drop it so the next sign-in starts fresh.
            Delete();
            return null;
        }
    }

    public void Save(string token)
    {
        ArgumentException.ThrowIfNullOrEmpty(token);
        if (!OperatingSystem.IsWindows()) { _memory = token; return; }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        byte[] sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then moving it over the target means Load never reads a
        // half-written file.
        string tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, sealed_);
        File.Move(tmp, FilePath, overwrite: true);
    }

    public void Delete()
    {
        // Cleared on every platform, so Delete also ends the in-memory session.
        _memory = null;
        if (OperatingSystem.IsWindows()) File.Delete(FilePath);
    }
}
