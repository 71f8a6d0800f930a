/*
 * Builds, checks and parses the text id that names one dungeon run. Id renders the fields with the
 * invariant culture. TryParse accepts only that spelling in the fields it checks itself, so a seed
 * such as "017" is refused. Create draws a fresh address: it picks a random nonce and seed within
 * the ranges TryParse accepts and passes stage and difficulty through as given. Theme and biome
 * map to each other by casting their byte values, so each pair must share one number.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Game.Core.Island;
using Game.Core.Zones;

namespace Game.Core.Dungeons;

/// <summary>One dungeon, addressed: its stage, the difficulty it runs at, and the seed
/// and nonce the generator's stream descends from. The id spells it all:
/// <c>dungeon-{biome}-{level}-{difficulty}-{seed}-{nonce}</c>
/// (<c>dungeon-1-3-4-17-9k2fzb</c>). Parsing checks identity, not policy: whether the
/// stage exists and whether the player may enter are the gate's and the server's
/// decisions.</summary>
public readonly record struct DungeonAddress(ZoneStage Stage, int Difficulty, int Seed, string Nonce)
{
    /// <summary>The id's prefix — any <see cref="PlayerIdentity"/> segment string that
    /// starts with it is a dungeon's.</summary>
    public const string Prefix = "dungeon-";

    /// <summary>The seeds a stage offers: ids number them 1 to this.</summary>
    public const int Seeds = 120;

    /// <summary>The longest nonce a dungeon's id carries — <see cref="Create"/> draws six.</summary>
    public const int MaxNonce = 12;

    /// <summary>Its theme, for drawing it — the biome it is numbered with; the two
    /// enumerations keep their own numbering, the one mapping linking them.</summary>
    public DungeonTheme Theme => ThemeOf(Stage.Biome);

    /// <summary>The theme a biome is themed as — the theme enumeration decouples its
    /// numbering from the biome id's.</summary>
    public static DungeonTheme ThemeOf(ZoneTier tier) => (DungeonTheme)(byte)tier;

    /// <summary>The biome a theme is themed as — the inverse of <see cref="ThemeOf"/>.</summary>
    public static ZoneTier BiomeOf(DungeonTheme theme) => (ZoneTier)(byte)theme;

    /// <summary>The id for these identity values — the one canonical rendering.</summary>
    public string Id =>
        string.Create(CultureInfo.InvariantCulture, $"{Prefix}{(byte)Stage.Biome}-{Stage.Level}-{Difficulty}-{Seed}-{Nonce}");

    /// <summary>
    /// Returning Id means interpolating or printing an address yields its id.
    /// </summary>
    public override string ToString() => Id;

    /// <summary>Parses a dungeon id: exactly five segments after the prefix — the biome in
    /// one or two characters, its level, the difficulty as one digit 1–9, the seed a
    /// number without a zero lead no larger than <see cref="Seeds"/>, and a
    /// one-to-<see cref="MaxNonce"/> segment of lowercase letters and digits. The biome
    /// must have a theme. Any violation is rejected — the caller never sees a
    /// half-decoded address. Its <paramref name="address"/> out-parameter is
    /// <c>default</c> on failure.</summary>
    public static bool TryParse([NotNullWhen(true)] string? id, out DungeonAddress address)
    {
        // Setting this first means every early false leaves the out value at default.
        address = default;

        // The prefix match is ordinal, so it compares the characters exactly whatever the current
        // culture.
        if (!PlayerIdentity.IsValidId(id) || !id.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Splitting on '-' means no field can hold a hyphen itself. "dungeon-1-3-4-17-9k2fzb"
        // gives "1", "3", "4", "17" and "9k2fzb".
        string[] fields = id[Prefix.Length..].Split('-');

        // The list pattern demands exactly five fields. Biome and level are joined again for
        // ZoneStage.TryParse, and the biome must map to a defined theme. Difficulty must be a
        // single character from 1 to 9. The seed must be one to three ASCII digits that do not
        // start with zero, so "0" and "017" both fail.
        if (fields is not [{ Length: >= 1 and <= 2 } biome, var level, { Length: 1 } difficultyField, var seedField, var nonce]
            || !ZoneStage.TryParse($"{biome}-{level}", out ZoneStage stage)
            || !Enum.IsDefined(ThemeOf(stage.Biome))
            || difficultyField[0] is not (>= '1' and <= '9')
            || seedField is not { Length: >= 1 and <= 3 }
            || !seedField.All(char.IsAsciiDigit)
            || seedField[0] is '0')
        {
            return false;
        }

        // At most three digits means at most 999, so this parse cannot overflow or throw here.
        int seed = int.Parse(seedField, CultureInfo.InvariantCulture);

        // The range check follows the parse: "121" passes every digit check above but fails here
        // because it is over 120. The nonce allows only ASCII digits and lowercase ASCII letters,
        // one to twelve of them.
        if (seed > Seeds
            || nonce is not { Length: >= 1 and <= MaxNonce }
            || !nonce.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterLower(c)))
        {
            return false;
        }

        // Subtracting '0' turns the checked character into its number, so '4' becomes 4.
        address = new DungeonAddress(stage, difficultyField[0] - '0', seed, nonce);
        return true;
    }

    /// <summary>Whether <paramref name="id"/> is a dungeon's, in canonical form.</summary>
    public static bool IsValidId([NotNullWhen(true)] string? id) => TryParse(id, out _);

    /// <summary>A fresh address for a <paramref name="stage"/> at
    /// <paramref name="difficulty"/>, from <paramref name="random"/>: a six-character
    /// nonce of a-z and 0-9 and a seed from 1 to <see cref="Seeds"/>.</summary>
    public static DungeonAddress Create(ZoneStage stage, int difficulty, Random random)
    {
        // The null check throws before anything is drawn.
        ArgumentNullException.ThrowIfNull(random);

        // These 36 symbols are exactly the ones TryParse allows in a nonce. Six draws give 36⁶,
        // about 2.18 billion, possible nonces.
        const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        char[] nonce = new char[6];
        for (int i = 0; i < nonce.Length; i++)
        {
            nonce[i] = alphabet[random.Next(alphabet.Length)];
        }

        // The upper bound of Next is exclusive, so the seed falls in 1 to 120 inclusive.
        // Difficulty goes in as given, and only 1 to 9 yields an id that TryParse accepts.
        return new DungeonAddress(stage, difficulty, random.Next(1, Seeds + 1), new string(nonce));
    }
}
