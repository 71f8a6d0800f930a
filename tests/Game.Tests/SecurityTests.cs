/*
 * Tests the connection security pieces. Connect tokens are issued with a fixed key and checked for
 * signature, server, lifetime and damage to their byte form. Paired encrypted channels open each
 * sealed packet once per lane, and the server key file, key text parsing and the token replay
 * cache are also covered. Key and Now are shared so that a token issued and checked in one test
 * agrees on both.
 */
using Game.Core.Island;
using Game.Core.Security;

namespace Game.Tests;

public class SecurityTests
{
    /// <summary>
    /// A fixed 32-byte key keeps tokens reproducible within a run; the tests flip its bits to make
    /// a key that must not verify.
    /// </summary>
    static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Tokens last five minutes unless a lifetime is passed, and are bound to one server endpoint
    /// that the checks below compare against.
    /// </summary>
    static ConnectToken Issue(TimeSpan? lifetime = null) =>
        ConnectTokens.Issue(new PlayerIdentity("alice", "Alice", IslandRole.Owner), "alice", "127.0.0.1:7777", Key, Now,
            lifetime ?? TimeSpan.FromMinutes(5));

    [Fact]
    public void S1_issued_token_validates_and_survives_its_file_form()
    {
        var token = Issue();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".stkt");
        token.Save(path);
        var copy = ConnectToken.Load(path);
        // The temp file is deleted before any assertion runs, so a failure leaves nothing behind.
        File.Delete(path);
        Assert.Equal(TokenRejection.None, ConnectTokens.Validate(copy.SealedClaims, Key, "127.0.0.1:7777", Now, out var claims));
        Assert.Equal("alice", claims!.PlayerId);
        Assert.Equal(token.ToBytes(), copy.ToBytes());
    }

    [Fact]
    public void S1_validation_refuses_other_keys_servers_times_and_damage()
    {
        var sealedClaims = Issue().SealedClaims;
        var otherKey = Key.Select(b => (byte)(b ^ 1)).ToArray();
        Assert.Equal(TokenRejection.Forged, ConnectTokens.Validate(sealedClaims, otherKey, "127.0.0.1:7777", Now, out _));
        Assert.Equal(TokenRejection.WrongServer, ConnectTokens.Validate(sealedClaims, Key, "127.0.0.1:7778", Now, out _));
        // An hour later lies past the five-minute lifetime.
        Assert.Equal(TokenRejection.Expired, ConnectTokens.Validate(sealedClaims, Key, "127.0.0.1:7777", Now.AddHours(1), out _));
        var damaged = sealedClaims.ToArray();
        // Flipping the final byte is caught as forgery, so the seal covers the token's tail.
        damaged[^1] ^= 0xFF;
        Assert.Equal(TokenRejection.Forged, ConnectTokens.Validate(damaged, Key, "127.0.0.1:7777", Now, out _));
        Assert.Throws<InvalidDataException>(() => ConnectToken.FromBytes("STKT"u8));
        // One extra trailing byte is refused, so FromBytes accepts only an exact-length form.
        Assert.Throws<InvalidDataException>(() => ConnectToken.FromBytes([.. Issue().ToBytes(), 0]));
    }

    [Fact]
    public void S2_sealed_packets_open_once_per_lane_and_refuse_forgery()
    {
        var token = Issue();
        // Each side seals with one direction's key and opens with the other's, so the two channels
        // mirror each other's keys.
        using var client = new SecureChannel(AeadAlgorithm.ChaCha20Poly1305, token.ClientToServerKey, token.ServerToClientKey, 4096);
        using var server = new SecureChannel(AeadAlgorithm.ChaCha20Poly1305, token.ServerToClientKey, token.ClientToServerKey, 4096);
        var first = client.Seal(Lane.Reliable, "hello"u8);
        var other = client.Seal(Lane.Unreliable, "move"u8);
        Assert.Equal(OpenResult.Ok, server.TryOpen(other, out var lane, out var payload));
        Assert.Equal((Lane.Unreliable, "move"), (lane, System.Text.Encoding.UTF8.GetString(payload)));
        // Sequence 1 on another lane is still fresh here.
        Assert.Equal(OpenResult.Ok, server.TryOpen(first, out _, out _));
        Assert.Equal(OpenResult.Replayed, server.TryOpen(first, out _, out _));
        var forged = client.Seal(Lane.Reliable, "x"u8);
        // Altering the first byte past the header breaks authentication and reads as Forged, not
        // Malformed.
        forged[SecureChannel.HeaderSize] ^= 1;
        Assert.Equal(OpenResult.Forged, server.TryOpen(forged, out _, out _));
        // Five thousand zero bytes count as Malformed rather than Forged.
        Assert.Equal(OpenResult.Malformed, server.TryOpen(new byte[5000], out _, out _));
        // A packet reflected back to its sender does not open.
        Assert.Equal(OpenResult.Forged, client.TryOpen(client.Seal(Lane.Reliable, "echo"u8), out _, out _));
    }

    [Fact]
    public void S3_server_key_file_is_created_once_and_read_back()
    {
        // The directory named by a fresh GUID does not exist yet, so LoadOrCreate must create it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "server.key");
        var logged = new List<string>();
        var created = ServerKeyFile.LoadOrCreate(path, logged.Add);
        Assert.Equal(created, ServerKeyFile.LoadOrCreate(path, logged.Add));
        // Only the first call, which creates the key, writes to the log.
        Assert.Single(logged);
        File.WriteAllBytes(path, [1, 2, 3]);
        // A key file of the wrong length throws rather than being replaced with a new key.
        Assert.Throws<InvalidDataException>(() => ServerKeyFile.LoadOrCreate(path, logged.Add));
        Directory.Delete(Path.GetDirectoryName(path)!, true);

        // A trailing newline is tolerated, while 16 bytes or text that is not base64 yields null.
        Assert.Equal(Key, ConnectTokens.ParseServerKey(Convert.ToBase64String(Key) + "\n"));
        Assert.Null(ConnectTokens.ParseServerKey(Convert.ToBase64String(Key[..16])));
        Assert.Null(ConnectTokens.ParseServerKey("not base64!"));

        var replay = new TokenReplayCache();
        var id = Guid.NewGuid();
        replay.MarkUsed(id, Now.AddMinutes(1));
        Assert.True(replay.WasUsed(id, Now));
        // At the expiry instant the id already counts as unused, so a mark holds only strictly
        // before its expiry.
        Assert.False(replay.WasUsed(id, Now.AddMinutes(1)));
    }
}
