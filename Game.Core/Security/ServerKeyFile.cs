/*
 * Returns the server's 32-byte key. It reads the key file when one exists and requires exactly
 * that length; otherwise it creates the directory and the file with fresh random bytes and logs
 * that it did so.
 */
namespace Game.Core.Security;

/// <summary>
/// Die Schlüsseldatei des Servers, die beim ersten Start angelegt wird.
/// </summary>
public static class ServerKeyFile
{
    /// <summary>
    /// Lädt den Schlüssel aus <paramref name="path"/> (32 zufällige Bytes), legt ihn beim ersten
    /// Start mit diesen Bytes an. Eine Datei mit anderer Länge ist ein Fehler.
    /// </summary>
    public static byte[] LoadOrCreate(string path, Action<string> log)
    {
        if (!File.Exists(path))
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (directory is not null) Directory.CreateDirectory(directory);
            byte[] key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(ConnectTokens.KeySize);
            // CreateNew fails if the file appeared after the existence check, so a key that
            // another process has just written is never overwritten.
            using (FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(key);
                // Flushing to disk before returning keeps a crash from losing the key that new
                // tokens are sealed with.
                stream.Flush(true);
            }
            log($"Created the server key '{path}'");
            return key;
        }
        byte[] existing = File.ReadAllBytes(path);
        if (existing.Length != ConnectTokens.KeySize)
            throw new InvalidDataException($"The server key '{path}' must have {ConnectTokens.KeySize} bytes, not {existing.Length}.");
        return existing;
    }
}
