/*
 * Issues, stores and checks connect tokens. Issue draws fresh session keys and packs them with
 * player, role, target address and expiry into claims. It seals those claims under the server key
 * and returns a token that carries the same keys in clear beside the sealed hull. The client keeps
 * the token as a file through Save, Load and FromBytes, and passes SealedClaims on. Validate opens
 * the hull with the same server key and checks, in order, the version, the cipher, the tag, the
 * expiry, the target address and the claims, so the server learns the session keys from the claims
 * and the client from the token.
 */
using System.Security.Cryptography;
using MemoryPack;

namespace Game.Core.Security;

/// <summary>
/// Der mitgegebene Schlüssel, den die Transportschicht bei <c>Connect</c>
/// vorlegt.
/// <para>
/// Der Client entschlüsselt die Hülle nicht – er kennt den
/// <see cref="ConnectTokens.ServerKeyVariable"/>-Schlüssel nicht und soll ihn
/// auch nie kennen. Die Hülle fließt unverändert mit und erreicht in
/// <see cref="SealedClaims"/> den Server.
/// </para>
/// </summary>
[MemoryPackable]
public sealed partial record ConnectToken(byte Version, Guid TokenId, long ExpiresAtUnixSeconds, string ServerAddress,
    AeadAlgorithm Algorithm, byte[] ClientToServerKey, byte[] ServerToClientKey, byte[] SealedClaims)
{
    /// <summary>Format der Datei, nach außen <c>STKT</c>.</summary>
    static readonly byte[] Magic = "STKT"u8.ToArray();

    /// <summary>Die einzige Version, die <see cref="FromBytes"/> annimmt.</summary>
    public const byte CurrentVersion = 1;

    /// <summary>Formatversion des Tokens.</summary>
    public byte Version { get; init; } = Version;

    /// <summary>Zufällige Kennung des Tokens; kein Geheimnis – anders als die Schlüssel.</summary>
    public Guid TokenId { get; init; } = TokenId;

    /// <summary>Ablauf, Sekunden seit der Unix-Epoche.</summary>
    public long ExpiresAtUnixSeconds { get; init; } = ExpiresAtUnixSeconds;

    /// <summary>Der Empfänger des Tokens.</summary>
    public string ServerAddress { get; init; } = ServerAddress;

    /// <summary>
    /// Cipher both ends use for the session channel; Issue writes the same value into the hull
    /// header and into the claims.
    /// </summary>
    public AeadAlgorithm Algorithm { get; init; } = Algorithm;

    /// <summary>Richtungsgebundene Schlüssel – ein wiedergespielter Block der
    /// Serverantwort findet beim Empfänger nicht den Sendeschlüssel des Servers.</summary>
    public byte[] ClientToServerKey { get; init; } = ClientToServerKey;

    /// <summary>
    /// Must have KeySize bytes and differ from ClientToServerKey, as FromBytes enforces.
    /// </summary>
    public byte[] ServerToClientKey { get; init; } = ServerToClientKey;

    /// <summary>Undurchsichtig – kein Code darf am Client hineinschauen.</summary>
    public byte[] SealedClaims { get; init; } = SealedClaims;

    /// <summary>
    /// Derived and not serialized, so the packed form holds only the Unix seconds.
    /// </summary>
    [MemoryPackIgnore]
    public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnixSeconds);

    /// <summary>Liest eine Token-Datei; alles, was nicht passt, ist <see cref="InvalidDataException"/> – auch wenn es nach Müll aussieht.</summary>
    public static ConnectToken FromBytes(ReadOnlySpan<byte> bytes)
    {
        // The data must be the four magic bytes followed by at least one byte of packed token;
        // exactly four bytes fail here rather than in the deserializer.
        if (bytes.Length <= Magic.Length || !bytes[..Magic.Length].SequenceEqual(Magic))
            throw new InvalidDataException("The data is not a connect token.");
        ConnectToken? token = null;
        int used;
        // The packed record is read from after the magic, and format errors become
        // InvalidDataException so callers handle one exception type.
        try { used = MemoryPackSerializer.Deserialize(bytes[Magic.Length..], ref token); }
        catch (MemoryPackSerializationException exception)
        { throw new InvalidDataException("The connect token is corrupt.", exception); }
        if (token is null) throw new InvalidDataException("The connect token is empty.");
        // Trailing bytes are refused, so a file with appended data is not accepted just because
        // its prefix parses.
        if (used != bytes.Length - Magic.Length) throw new InvalidDataException("The connect token has leftover bytes.");
        if (token.Version != CurrentVersion)
            throw new InvalidDataException($"Unsupported connect token version {token.Version}.");
        if (token.ServerAddress is null)
            throw new InvalidDataException("The connect token has no server address.");
        // Each pattern check covers both a null array and a wrong length in one test.
        if (token.ClientToServerKey is not { Length: ConnectTokens.KeySize } || token.ServerToClientKey is not { Length: ConnectTokens.KeySize })
            throw new InvalidDataException($"The session keys must have {ConnectTokens.KeySize} bytes.");
        // With equal keys, one direction's packets could be opened as the other's; SecureChannel
        // refuses equal keys as well.
        if (token.ClientToServerKey.AsSpan().SequenceEqual(token.ServerToClientKey))
            throw new InvalidDataException("The session keys must differ.");
        // The upper bound is the same MaxSealedBytes that Validate applies on the server.
        if (token.SealedClaims is not { Length: > 0 and <= ConnectTokens.MaxSealedBytes })
            throw new InvalidDataException("The sealed claims are missing or too large.");
        return token;
    }

    /// <summary>The token's file form, which <see cref="FromBytes"/> reads back: the magic, then the packed record.</summary>
    public byte[] ToBytes() => [.. Magic, .. MemoryPackSerializer.Serialize(this)];

    public void Save(string path)
    {
        // The full path comes first, so a bare file name yields the current directory instead of
        // an empty directory name; existing directories are left as they are.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null) Directory.CreateDirectory(directory);
        File.WriteAllBytes(path, ToBytes());
    }

    /// <summary>
    /// Reading goes through FromBytes, so a bad file raises InvalidDataException, while a missing
    /// or unreadable one raises the file system's own exception.
    /// </summary>
    public static ConnectToken Load(string path) => FromBytes(File.ReadAllBytes(path));
}

/// <summary>
/// Ausstellung und Prüfung.
/// <para>
/// Die Hülle besteht aus Version, Algorithmus, einem <b>zufälligen</b> Nonce,
/// den verschlüsselten Angaben und dem Tag; Version und Algorithmus gehen als
/// Zusatzdaten in die Authentisierung ein. Token sind Einzelstücke ohne
/// gemeinsame Sitzung, daher genügen Zufallsnonces.
/// </para>
/// </summary>
public static class ConnectTokens
{
    /// <summary>Höchstgröße der versiegelten Hülle in Bytes.</summary>
    public const int MaxSealedBytes = 512;

    /// <summary>Die Zusatzdaten binden Version und Algorithmus außerhalb der Hülle.</summary>
    static readonly byte[] Domain = "stonksgame-token-v1"u8.ToArray();

    /// <summary>Wie lange ein Token nach dem Ausstellen gilt.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

    /// <summary>Name der Variablen mit dem Serverschlüssel.</summary>
    public const string ServerKeyVariable = "STONKS_SERVER_KEY";

    /// <summary>
    /// Size in bytes of the server key and of each session key; 32 bytes are 44 Base64 characters.
    /// </summary>
    public const int KeySize = 32;

    /// <summary>Version(1) + Algorithmus(1).</summary>
    const int HeaderSize = 2;
    /// <summary>
    /// Header, 12-byte nonce, 16-byte tag and at least one byte of claims: 2 + 12 + 16 + 1 = 31.
    /// </summary>
    const int MinSealedBytes = HeaderSize + Aead.NonceSize + Aead.TagSize + 1;

    /// <summary>Liest einen Base64-Schlüssel; alles außer genau <see cref="KeySize"/> Bytes ergibt null.</summary>
    public static byte[]? ParseServerKey(string text)
    {
        // Surrounding whitespace, such as a trailing newline, is trimmed; bad Base64 and a wrong
        // length both give null instead of an exception.
        try
        {
            byte[] key = Convert.FromBase64String(text.Trim());
            return key.Length == KeySize ? key : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Stellt ein Token aus; unzulässige Angaben sind eine <see cref="ArgumentException"/>.
    /// </summary>
    public static ConnectToken Issue(Island.PlayerIdentity player, string islandOwnerId,
        string serverAddress, ReadOnlySpan<byte> serverKey, DateTimeOffset now, TimeSpan lifetime,
        AeadAlgorithm? algorithm = null, bool atDungeonGate = false)
    {
        // Every input is checked before any randomness is drawn, so an invalid request yields no
        // token at all.
        if (!Island.PlayerIdentity.IsValidId(player.PlayerId)) throw new ArgumentException("Invalid player id.", nameof(player));
        if (!Island.PlayerIdentity.IsValidDisplayName(player.DisplayName)) throw new ArgumentException("Invalid display name.", nameof(player));
        if (!Island.PlayerIdentity.IsValidId(islandOwnerId)) throw new ArgumentException("Invalid island owner id.", nameof(islandOwnerId));
        // The role must match the island: an Owner must be the island owner, a Visitor must not
        // be, and an Adventurer needs a zone, dungeon or hub id.
        if (!RoleFits(player.Role, player.PlayerId, islandOwnerId))
            throw new ArgumentException("The role does not fit the island.", nameof(player));
        if (lifetime <= TimeSpan.Zero) throw new ArgumentException("The lifetime must be positive.", nameof(lifetime));
        if (serverKey.Length != ConnectTokens.KeySize)
            throw new ArgumentException($"The server key has {ConnectTokens.KeySize} bytes.", nameof(serverKey));
        if (string.IsNullOrEmpty(serverAddress)) throw new ArgumentException("The server address is empty.", nameof(serverAddress));

        AeadAlgorithm algo = algorithm ?? Aead.Preferred;
        // Expiry is kept in whole seconds; now at 1000.7 s and a one-hour lifetime give 4600.
        long expires = (now + lifetime).ToUnixTimeSeconds();
        // The token id and both session keys are fresh random values; the same keys go into the
        // claims for the server and into the returned token for the client.
        TokenClaims claims = new(
            new Guid(RandomNumberGenerator.GetBytes(16)), expires, serverAddress,
            player.PlayerId, player.DisplayName, islandOwnerId, player.Role, algo,
            RandomNumberGenerator.GetBytes(ConnectTokens.KeySize),
            RandomNumberGenerator.GetBytes(ConnectTokens.KeySize), atDungeonGate);
        byte[] claimBytes = MemoryPackSerializer.Serialize(claims);
        if (HeaderSize + Aead.NonceSize + claimBytes.Length + Aead.TagSize > MaxSealedBytes)
        {
            CryptographicOperations.ZeroMemory(claimBytes);
            throw new ArgumentException("The claims are too large for the sealed hull.");
        }

        // Layout: version byte, algorithm byte, 12-byte nonce, ciphertext as long as the claims,
        // then the 16-byte tag.
        byte[] sealed_hull = new byte[HeaderSize + Aead.NonceSize + claimBytes.Length + Aead.TagSize];
        sealed_hull[0] = ConnectToken.CurrentVersion;
        sealed_hull[1] = (byte)algo;
        Span<byte> nonce = sealed_hull.AsSpan(HeaderSize, Aead.NonceSize);
        // A random nonce is enough because each token is sealed once and shares no counter with
        // others.
        RandomNumberGenerator.Fill(nonce);
        Span<byte> body = sealed_hull.AsSpan(HeaderSize + Aead.NonceSize, claimBytes.Length);
        Span<byte> tag = sealed_hull.AsSpan(HeaderSize + Aead.NonceSize + claimBytes.Length, Aead.TagSize);
        // The header bytes go in as associated data, so changing the version or algorithm breaks
        // the tag; the cipher key is disposed right after sealing.
        using (AeadKey key = AeadKey.Create(algo, serverKey))
            key.Seal(nonce, claimBytes, body, tag, AssociatedData(sealed_hull[0], sealed_hull[1]));

        // The packed claims hold the session keys in clear, so this temporary buffer is wiped; the
        // ciphertext is unaffected.
        CryptographicOperations.ZeroMemory(claimBytes);
        return new ConnectToken(ConnectToken.CurrentVersion, claims.TokenId, expires, serverAddress, algo,
            claims.ClientToServerKey, claims.ServerToClientKey, sealed_hull);
    }

    /// <summary>
    /// Returns None and sets the claims only when every check passes; otherwise claims stays null
    /// and the result names the first check that failed.
    /// </summary>
    public static TokenRejection Validate(ReadOnlySpan<byte> sealedClaims, ReadOnlySpan<byte> serverKey,
        string ownAddress, DateTimeOffset now, out TokenClaims? claims)
    {
        claims = null;
        // Size and header are checked before any decryption: a 31-byte hull has a one-byte body,
        // and anything above MaxSealedBytes is refused.
        if (sealedClaims.Length < MinSealedBytes || sealedClaims.Length > MaxSealedBytes) return TokenRejection.Malformed;
        if (sealedClaims[0] != ConnectToken.CurrentVersion) return TokenRejection.Malformed;
        AeadAlgorithm algo = (AeadAlgorithm)sealedClaims[1];
        if (!Aead.IsSupported(algo)) return TokenRejection.UnsupportedCipher;
        // A server key of the wrong length is reported as a forgery instead of throwing, so such a
        // key makes every token fail.
        if (serverKey.Length != ConnectTokens.KeySize) return TokenRejection.Forged;

        ReadOnlySpan<byte> nonce = sealedClaims.Slice(HeaderSize, Aead.NonceSize);
        // The body length follows from the total: a 300-byte hull gives 300 - 2 - 12 - 16 = 270
        // bytes of ciphertext.
        int bodyLength = sealedClaims.Length - HeaderSize - Aead.NonceSize - Aead.TagSize;
        ReadOnlySpan<byte> body = sealedClaims.Slice(HeaderSize + Aead.NonceSize, bodyLength);
        ReadOnlySpan<byte> tag = sealedClaims.Slice(HeaderSize + Aead.NonceSize + bodyLength, Aead.TagSize);
        byte[] plain = new byte[bodyLength];
        try
        {
            // The tag is checked before the plaintext is parsed, so unauthenticated bytes never
            // reach the deserializer.
            using (AeadKey key = AeadKey.Create(algo, serverKey))
                if (!key.TryOpen(nonce, body, tag, plain, AssociatedData(sealedClaims[0], sealedClaims[1])))
                    return TokenRejection.Forged;
            TokenClaims? decoded = null;
            int used;
            try { used = MemoryPackSerializer.Deserialize(plain, ref decoded); }
            catch (MemoryPackSerializationException) { return TokenRejection.Malformed; }
            // Leftover bytes after the claims count as malformed, as they do in FromBytes.
            if (decoded is null || used != plain.Length) return TokenRejection.Malformed;
            // A token is already expired in the second it names: expiry 4600 fails when now is
            // 4600.
            if (decoded.ExpiresAtUnixSeconds <= now.ToUnixTimeSeconds()) return TokenRejection.Expired;
            // The address comparison ignores case; it keeps a token issued for one server from
            // being accepted by another that holds the same key.
            if (!string.Equals(decoded.ServerAddress, ownAddress, StringComparison.OrdinalIgnoreCase))
                return TokenRejection.WrongServer;
            // Claims are checked again even though they are authenticated, so a correctly sealed
            // token with bad values is still refused.
            if (!ClaimsAreValid(decoded))
                return TokenRejection.InvalidClaims;
            claims = decoded;
            return TokenRejection.None;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>Prüft die entschlüsselten Angaben erneut, auch ob die Rolle zur Insel passt.</summary>
    static bool ClaimsAreValid(TokenClaims claims)
        => Island.PlayerIdentity.IsValidId(claims.PlayerId)
           && Island.PlayerIdentity.IsValidDisplayName(claims.DisplayName)
           && Island.PlayerIdentity.IsValidId(claims.IslandOwnerId)
           && Enum.IsDefined(claims.Role)
           && RoleFits(claims.Role, claims.PlayerId, claims.IslandOwnerId)
           && claims.ClientToServerKey?.Length == ConnectTokens.KeySize
           && claims.ServerToClientKey?.Length == ConnectTokens.KeySize
           && !claims.ClientToServerKey.AsSpan().SequenceEqual(claims.ServerToClientKey)
           && Aead.IsSupported(claims.Algorithm);

    /// <summary>
    /// Any role other than the three listed, including undefined enum values, does not fit.
    /// </summary>
    static bool RoleFits(Island.IslandRole role, string playerId, string islandOwnerId) => role switch
    {
        Island.IslandRole.Owner => playerId == islandOwnerId,
        Island.IslandRole.Visitor => playerId != islandOwnerId,
        Island.IslandRole.Adventurer => Zones.ZoneAddress.IsValidId(islandOwnerId)
                                        || Dungeons.DungeonAddress.IsValidId(islandOwnerId)
                                        || Hub.HubAddress.IsValidId(islandOwnerId),
        _ => false,
    };

    /// <summary>
    /// The fixed domain label comes first, then version and algorithm; Issue and Validate both
    /// build it here, so their bytes always agree.
    /// </summary>
    static byte[] AssociatedData(byte version, byte algorithm)
    {
        byte[] data = new byte[Domain.Length + 2];
        Domain.CopyTo(data, 0);
        data[^2] = version;
        data[^1] = algorithm;
        return data;
    }
}
