/*
 * Formats, parses and draws hub world names. TryParse accepts only one spelling per world, so
 * equal worlds have equal id strings. Create only produces channels and nonces that meet
 * TryParse's own format rules.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Game.Core.Island;

namespace Game.Core.Hub;

/// <summary>
/// The name of a single hub world, as <c>hub-{channel}-{nonce}</c>: the channel
/// number and a random nonce that tells apart worlds that once held the same number.
/// </summary>
/// <param name="Channel">The world's channel number.</param>
/// <param name="Nonce">Lowercase letters and digits.</param>
public readonly record struct HubAddress(int Channel, string Nonce)
{
    /// <summary>The four characters that say what the name means on wire and in storage.</summary>
    public const string Prefix = "hub-";

    /// <summary>The highest usable channel number. Channels start at one.</summary>
    public const int MaxChannel = 999;

    /// <summary>The id itself — "<c>hub-&lt;channel&gt;-&lt;nonce&gt;</c>".</summary>
    public string Id =>
        string.Create(CultureInfo.InvariantCulture, $"{Prefix}{Channel}-{Nonce}");

    /// <summary>
    /// Returning Id means string interpolation of an address yields its name.
    /// </summary>
    public override string ToString() => Id;

    /// <summary>
    /// Whether <paramref name="id"/> is a well-formed name. <c>null</c> is not: see
    /// <see cref="PlayerIdentity.IsValidId"/>.
    ///
    /// <para>
    /// The channel is one to three digits with no leading zero and the nonce one to
    /// twelve lowercase alphanumerics, and nothing else — in particular no other dash.
    /// A sloppy format would make two ids for one world.
    /// </para>
    /// </summary>
    public static bool TryParse(
        [NotNullWhen(true)] string? id,
        out HubAddress address
    )
    {
        // Set first because an out parameter must be assigned before each of the false returns
        // below.
        address = default;
        if (!PlayerIdentity.IsValidId(id) || !id.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        // Splitting on every dash is what rejects extra dashes: "hub-12-ab3x9z" gives ["12",
        // "ab3x9z"], while "hub-1-a-b" gives three parts and fails the length check.
        string[] parts = id[Prefix.Length..].Split('-');
        if (
            parts.Length is not 2
            || parts[0].Length is < 1 or > 3
            || !parts[0].All(char.IsAsciiDigit)
            || parts[0][0] == '0'
            || parts[1].Length is < 1 or > 12
            || !parts[1].All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterLower(c))
        )
            return false;

        // This parse cannot throw, because the checks leave one to three ASCII digits with no
        // leading zero. The value is therefore 1 to 999 and never above MaxChannel, and
        // "hub-012-a" has already been refused for its leading zero.
        address = new HubAddress(int.Parse(parts[0], CultureInfo.InvariantCulture), parts[1]);
        return true;
    }

    /// <summary>
    /// Whether <paramref name="id"/> names a hub world. <c>null</c> is not.
    /// </summary>
    public static bool IsValidId([NotNullWhen(true)] string? id) => TryParse(id, out _);

    /// <summary>
    /// A world on <paramref name="channel"/>, with a six-character nonce drawn
    /// from <paramref name="random"/>.
    /// </summary>
    public static HubAddress Create(int channel, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        ArgumentOutOfRangeException.ThrowIfLessThan(channel, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channel, MaxChannel);

        // Each of the six picks takes one of these 36 characters, since Next(36) returns 0 to 35.
        // That gives 36^6 = 2,176,782,336 possible nonces per channel.
        const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        Span<char> nonce = stackalloc char[6];
        for (int i = 0; i < nonce.Length; i++)
            nonce[i] = alphabet[random.Next(alphabet.Length)];
        // The span lives on the stack, so the string constructor copies it into the returned
        // value.
        return new HubAddress(channel, new string(nonce));
    }
}
