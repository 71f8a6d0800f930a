/*
 * Derives a weapon's optional effects from stored content and the weapon alone. Roll builds a pool
 * of the non-set effects of the weapon's element and picks from it with a SHA-256 chain seeded by
 * the weapon id and a fixed salt, so the same id always gives the same picks and values. Every
 * Roll call builds a fresh Draws, so each call replays the sequence from its start. Of scales
 * those values by the refinement factor. SetPassive and FourPieces give mid-range values for set
 * effects, and Strength turns a rolled value into combat strength.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Game.Core.Combat;
using Game.Core.Content;
using Game.Core.Progression;

namespace Game.Core.Island;

/// <summary>
/// A weapon's optional effects. Which of them apply depends on the weapon's rarity and element;
/// each effect's value is rolled on draws seeded by the weapon's id. Pure: the content and the
/// weapon in, the effects out.
/// </summary>
public static class WeaponEffects
{
    // Weapon effects roll on their own draws: adding them keeps the vessel's unchanged.
    private static readonly byte[] Salt = "stonks/weapon-effects"u8.ToArray();

    /// <summary>
    /// Draws from a SHA-256 chain: four per hash, rehashed once they are used up.
    /// </summary>
    private sealed class Draws
    {
        /// <summary>
        /// _hash is the current 32-byte digest; _next counts the 8-byte words already read from it,
        /// from 0 to 4.
        /// </summary>
        private byte[] _hash;
        private int _next;

        public Draws(Guid id) => _hash = First(id);

        /// <summary>Hashed once, not once per value.</summary>
        private static byte[] First(Guid id)
        {
            // The 16 id bytes come first and the salt follows them; a different salt gives this
            // chain other draws than the stat positions, which hash the same id.
            var bytes = new byte[16 + Salt.Length];
            id.TryWriteBytes(bytes);
            Salt.CopyTo(bytes, 16);
            return SHA256.HashData(bytes);
        }

        /// <summary>Uniform in `[0, 1)` – 53 bits.</summary>
        public double Next()
        {
            // After four words (32 / 8) the digest is spent and gets rehashed, so the fifth draw
            // reads the first word of the hash of the first digest.
            if (_next == _hash.Length / 8)
            {
                _hash = SHA256.HashData(_hash);
                _next = 0;
            }
            // The top 53 bits of a little-endian word are scaled by 2^-53, so the result never
            // reaches 1; a shifted word of 2^52, for example, gives 0.5.
            return (BinaryPrimitives.ReadUInt64LittleEndian(_hash.AsSpan(_next++ * 8)) >> 11) * (1d / (1UL << 53));
        }
    }

    /// <summary>
    /// The effects a weapon rolls, in draw order – the same ones every time.
    ///
    /// Effects of the weapon's element, each at most once and at most one per slot; set effects
    /// are not rolled. The rarity gives the count and the value factor.
    ///
    /// Nothing a caller picks can change the roll.
    /// </summary>
    public static IReadOnlyList<RolledEffect> Roll(ContentRegistry content, GearItem weapon)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(weapon);

        var def = content[weapon.Item];
        // Non-weapons, and content with no effects, roll nothing.
        if (def.Gear is not { Weapon: not null } || content.WeaponEffects.Count == 0)
            return [];

        // The rarity index is clamped into the table, so a rarity past the end uses the last
        // entry.
        var rarity = content.Progression.Rarities[Math.Clamp(def.Gear.Rarity, 0, content.Progression.Rarities.Count - 1)];
        if (rarity.Effects <= 0)
            return [];

        // The weapon's own element's effects – list order.
        var pool = new List<int>();
        // The pool stores indices rather than definitions, so each RolledEffect keeps its position
        // in content.WeaponEffects.
        for (var i = 0; i < content.WeaponEffects.Count; i++)
            if (content.WeaponEffects[i] is { Set: false } e && e.Element == def.Gear.Element)
                pool.Add(i);

        var draws = new Draws(weapon.Id);
        var effects = new List<RolledEffect>(rarity.Effects);
        var first = false;
        var second = false;
        // Each pass takes two draws in a fixed order, the pick first and then the value, which
        // keeps the sequence reproducible.
        for (var k = 0; k < rarity.Effects; k++)
        {
            // The slots that can still be drawn, once one of each is taken.
            pool.RemoveAll(i => content.WeaponEffects[i].Slot switch
            {
                WeaponEffectSlot.First => first,
                WeaponEffectSlot.Second => second,
                _ => false,
            });
            // The loop can stop early once the pool is empty, so fewer than rarity.Effects entries
            // may come back.
            if (pool.Count == 0)
                break;
            // A draw of 0.7 over a pool of 3 gives (int)2.1 = 2, the third remaining index.
            var j = pool[Math.Min(pool.Count - 1, (int)(draws.Next() * pool.Count))];
            pool.Remove(j);

            var effect = content.WeaponEffects[j];

            first |= effect.Slot == WeaponEffectSlot.First;
            second |= effect.Slot == WeaponEffectSlot.Second;
            // Range.At places the second draw in the effect's range, and the rarity's factor then
            // scales the result.
            effects.Add(new RolledEffect(j, effect, effect.Range.At(draws.Next()) * rarity.EffectFactor));
        }
        return effects;
    }

    /// <summary>The passive of the weapon's set, if it has one – mid-range, refined.</summary>
    public static RolledEffect? SetPassive(ContentRegistry content, GearItem weapon)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(weapon);

        var set = content.WeaponSetOf(weapon.Item);
        if (set is null)
            return null;

        for (var j = 0; j < content.WeaponEffects.Count; j++)
        {
            var def = content.WeaponEffects[j];
            // The first effect whose id matches the passive is read at mid-range and already
            // multiplied by both the rarity factor and the refinement factor, so it must not also
            // go through Of.
            if (def.Id == set.Passive)
                return new RolledEffect(
                    j, def, def.Range.At(0.5) * content.Progression.Rarities[Math.Clamp(content[weapon.Item].Gear.Rarity, 0, content.Progression.Rarities.Count - 1)].EffectFactor * Factor(content, weapon.Refinement));
        }
        return null;
    }

    /// <summary>The set's four-pieces effect, mid-range, if there is one.</summary>
    public static RolledEffect? FourPieces(ContentRegistry content, SetDef set)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(set);

        // The four-pieces value is scaled by neither rarity nor refinement.
        for (var j = 0; j < content.WeaponEffects.Count; j++)
            if (content.WeaponEffects[j] is { } effect && effect.Id == set.FourPieces)
                return new RolledEffect(j, effect, effect.Range.At(0.5));
        return null;
    }

    /// <summary>
    /// The weapon's rolled effects, each value times the refinement factor of its rank.
    /// </summary>
    public static IReadOnlyList<RolledEffect> Of(ContentRegistry content, GearItem weapon)
    {
        var rolled = Roll(content, weapon);
        var factor = Factor(content, weapon.Refinement);
        // A factor of exactly 1 returns the rolled list itself; any other factor gives copies with
        // scaled values.
        return factor == 1d
            ? rolled
            : [.. rolled.Select(e => e with { Value = e.Value * factor })];
    }

    /// <summary>The refinement factor for a rank – 1 without refinement rules.</summary>
    public static double Factor(ContentRegistry content, int rank)
    {
        ArgumentNullException.ThrowIfNull(content);

        return content.Progression.Refine?.FactorAt(rank) ?? 1d;
    }

    /// <summary>Whether the weapon's rolled effects carry refinement factors.</summary>
    public static bool Refines(ContentRegistry content, GearItem weapon)
    {
        // Rolls in full only to learn whether any effect exists; weapons that roll none do not
        // refine.
        return content.Progression.Refine is not null && Roll(content, weapon).Count > 0;
    }

    /// <summary>
    /// A rolled effect's strength: scaled by mastery where the effect says so, and capped at 60
    /// for a status of a chilling element.
    /// </summary>
    public static double Strength(ContentRegistry content, RolledEffect effect, double mastery)
    {
        ArgumentNullException.ThrowIfNull(content);

        // The cap of 60 applies after mastery scaling. An element index outside the element table
        // counts as not chilling.
        var value = effect.Def.Mastery ? effect.Value * CombatRules.MasteryFactor(mastery) : effect.Value;
        var slow = effect.Def.Effect?.Outcome == EffectOutcome.Status
                   && effect.Def.Element < content.Progression.Elements.Count
                   && content.Progression.Elements[effect.Def.Element].Effect == ElementEffect.Chill;
        return slow ? Math.Min(value, 60d) : value;
    }
}
