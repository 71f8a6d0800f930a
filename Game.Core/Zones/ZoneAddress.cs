/*
 * Names a zone by tier, level and nonce, and converts between that triple and its text id. Id
 * formats it with the invariant culture. TryParse checks the prefix, splits the rest into exactly
 * three dash-separated parts, hands tier and level to ZoneStage.TryParse and checks the nonce's
 * characters. Create draws a fresh nonce for a valid stage, and Level also serves as the
 * generation seed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Game.Core.Zones;

/// <summary>
/// Where one zone is: the island's tier, its level and a nonce telling several cases of
/// that tier and level apart, spelled <c>zone-&lt;tier&gt;-&lt;level&gt;-&lt;nonce&gt;</c>.
/// </summary>
public readonly record struct ZoneAddress
{
    public const string Prefix = "zone-";

    /// <summary>
    /// The parameter names match the properties so the struct reads like a positional record;
    /// Deconstruct below gives the matching three-way split.
    /// </summary>
    public ZoneAddress(ZoneTier Tier, int Level, string Nonce)
    {
        this.Tier = Tier;
        this.Level = Level;
        this.Nonce = Nonce;
    }

    /// <summary>The <see cref="ZoneTier"/> byte this zone sits at.</summary>
    public ZoneTier Tier { get; init; }

    /// <summary>
    /// The zone's level and the integer seed <see cref="ZoneGenerator"/> generates it
    /// with.
    /// </summary>
    public int Level { get; init; }

    /// <summary>
    /// A short tag distinguishing several cases of the same tier and level from one
    /// another.
    /// </summary>
    public string Nonce { get; init; }

    /// <summary>
    /// The same integer as <see cref="Level"/>.
    /// </summary>
    public int Seed => Level;

    /// <summary>The level and tier this code names.</summary>
    public ZoneStage Stage => new(Tier, Level);

    /// <summary>
    /// The spelling of this code, starting with <see cref="Prefix"/>.
    /// </summary>
    public string Id => string.Create(
        CultureInfo.InvariantCulture,
        $"{Prefix}{(int)Tier}-{Level}-{Nonce}");

    public override string ToString() => Id;

    /// <summary>
    /// Reads an <c>zone-&lt;tier&gt;-&lt;level&gt;-&lt;nonce&gt;</c> id, whose nonce holds
    /// one to twelve lower-case letters and digits.
    /// </summary>
    public static bool TryParse([NotNullWhen(true)] string? id, out ZoneAddress address)
    {
        address = default;
        // The id must pass PlayerIdentity.IsValidId and start with Prefix. The prefix test is
        // ordinal, so culture never changes the outcome.
        if (!Island.PlayerIdentity.IsValidId(id) ||
            !id.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // For example, zone-2-17-ab12cd leaves 2-17-ab12cd, which splits into 2, 17 and ab12cd.
        // The first two are rejoined as 2-17 for ZoneStage.TryParse. Any extra dash, such as one
        // from a negative level, gives more than three parts and is refused.
        var parts = id[Prefix.Length..].Split('-');
        if (parts.Length != 3 || !ZoneStage.TryParse(parts[0] + "-" + parts[1], out var stage))
        {
            return false;
        }

        // The nonce must be one to twelve characters, each an ASCII digit or lower-case ASCII
        // letter, so an empty nonce from a trailing dash fails here.
        if (parts[2] is not { Length: >= 1 and <= 12 } ||
            !parts[2].All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterLower(c)))
        {
            return false;
        }

        // The parsed stage's Biome becomes the tier, the same mapping Create uses.
        address = new ZoneAddress(stage.Biome, stage.Level, parts[2]);
        return true;
    }

    /// <summary>
    /// True exactly when TryParse accepts the id; the parsed value is thrown away.
    /// </summary>
    public static bool IsValidId([NotNullWhen(true)] string? id) => TryParse(id, out _);

    /// <summary>
    /// A zone of <paramref name="stage"/> under a random six-character nonce drawn with
    /// <paramref name="random"/>.
    /// </summary>
    public static ZoneAddress Create(ZoneStage stage, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        if (!stage.IsValid)
        {
            throw new ArgumentOutOfRangeException(nameof(stage), stage, "Not a valid stage.");
        }

        // Six draws from these 36 characters give 36^6, about 2.18 billion, possible nonces, all
        // within the rule TryParse checks.
        const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        var nonce = new char[6];
        for (var i = 0; i < nonce.Length; i++)
        {
            nonce[i] = Alphabet[random.Next(Alphabet.Length)];
        }

        return new ZoneAddress(stage.Biome, stage.Level, new string(nonce));
    }

    public void Deconstruct(out ZoneTier Tier, out int Level, out string Nonce)
    {
        Tier = this.Tier;
        Level = this.Level;
        Nonce = this.Nonce;
    }
}
