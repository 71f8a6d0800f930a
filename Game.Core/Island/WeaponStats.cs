/*
 * Computes a weapon's attack, and its secondary stat where it has one, from the weapon's id, level
 * and phase. Positions hashes the id once with its own salt and reads two independent positions in
 * [0, 1) from the first two 8-byte words. Of scales the content's base ranges by the stage factors
 * and reads each stat at its position. Quality is the mean of the two positions, or the attack
 * position alone when there is no secondary.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

/// <summary>One weapon's rolled stats.</summary>
public sealed record WeaponRoll(
    double Attack,
    ValueRange AttackRange,
    StatAmount? Secondary,
    ValueRange? SecondaryRange,
    double Quality);

/// <summary>
/// The weapon stats: attack (all weapons) and a secondary stat where the weapon has one –
/// pure rules, the weapon in, numbers out.
///
/// Each stat's position in its range is drawn once from the weapon's id; the level and the
/// phase scale the ranges.
/// </summary>
public static class WeaponStats
{
    // Weapon stats roll on their own draws: adding them keeps the vessel's unchanged.
    private static readonly byte[] Salt = "stonks/weapon-stats"u8.ToArray();

    /// <summary>The weapon's rolled stats, or null for a vessel without any.</summary>
    public static WeaponRoll? Of(ContentRegistry content, GearItem weapon)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(weapon);

        var def = content[weapon.Item].Gear;
        if (def?.Weapon is not { } w)
            return null;

        // The positions depend only on the id, so levelling or ascending moves the range while the
        // weapon keeps its place within it.
        var (attackAt, secondaryAt) = Positions(weapon.Id);

        var stages = content.Progression.Stages;
        // The level is clamped into 1..MaxLevel, so a level of 0 reads as 1.
        var level = Math.Clamp(weapon.Level, 1, def.MaxLevel);
        // Attack scales with both level and phase; the secondary range below scales with level
        // only.
        var attack = w.Attack.Times(stages.Factor(level, weapon.Phase));
        if (w.Secondary is not { } secondary)
            return new WeaponRoll(attack.At(attackAt), attack, null, null, attackAt);
        var secondaryRange = secondary.Range.Times(stages.SecondaryFactor(level));

        return new WeaponRoll(
            attack.At(attackAt),
            attack,
            new StatAmount(secondary.Stat, secondaryRange.At(secondaryAt)),
            secondaryRange,
            (attackAt + secondaryAt) / 2);
    }

    /// <summary>The weapon's attack, 0 without one.</summary>
    public static double Attack(ContentRegistry content, GearItem weapon) =>
        Of(content, weapon)?.Attack ?? 0d;

    /// <summary>
    /// The weapon's two positions — each stat's own draw, attack first: a hash of the id and
    /// the salt, split so the two positions are independent.
    /// </summary>
    public static (double Attack, double Secondary) Positions(Guid id)
    {
        Span<byte> bytes = stackalloc byte[16 + Salt.Length];
        id.TryWriteBytes(bytes);
        Salt.CopyTo(bytes[16..]);

        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(bytes, hash);
        // The attack reads bytes 0–7 and the secondary reads bytes 8–15 of the digest.
        return (Unit(hash), Unit(hash[8..]));
    }

    /// <summary>
    /// Same mapping as the effect draws: the top 53 bits of a little-endian word, scaled into [0,
    /// 1).
    /// </summary>
    internal static double Unit(ReadOnlySpan<byte> bytes)
        => (BinaryPrimitives.ReadUInt64LittleEndian(bytes) >> 11) * (1d / (1UL << 53));
}
