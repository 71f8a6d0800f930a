/*
 * Weapon set and kit records resolve which ability or visual applies. VariantProblems checks each
 * set's variant map against the kits and a lookup function to catch authoring mistakes. Variant
 * and Projectile return their input unchanged when no mapping exists.
 */
namespace Game.Core.Content;

/// <summary>A weapon set: its own passive and ability, its variants of the weapon's abilities and its projectile visuals.</summary>
public sealed record WeaponSetDef(string Id, string Name, string Passive, string Ability)
{
    /// <summary>Kit ability id -> variant ability id.</summary>
    public IReadOnlyDictionary<string, string> Abilities { get; init; } = new Dictionary<string, string>();

    /// <summary>The variant of an ability: the weapon's own ability when the set changes nothing.</summary>
    public string Variant(string ability) => Abilities.TryGetValue(ability, out var variant) ? variant : ability;

    /// <summary>Every problem with this set's variants, so a typo fails the content validation.</summary>
    public IEnumerable<string> VariantProblems(IReadOnlyList<WeaponKitDef> kits, Func<string, AbilityDef?> find)
    {
        var owner = $"Weapon set '{Id}'";
        // Each entry is checked on its own, so one entry can produce several messages and the
        // checks run lazily as the caller enumerates.
        foreach (var (kitAbility, variant) in Abilities)
        {
            // Only First and Second abilities can be replaced, so a variant keyed on a kit's Basic
            // ability is reported here.
            if (!kits.Any(k => k.First == kitAbility || k.Second == kitAbility))
            {
                yield return $"{owner} has a variant of '{kitAbility}', which is no kit's first or second ability.";
                // The remaining checks are skipped because they assume a real kit ability.
                continue;
            }
            var variantDef = find(variant);
            if (variantDef is null)
            {
                yield return $"{owner} replaces '{kitAbility}' with the unknown ability '{variant}'.";
                continue;
            }
            // If the kit ability itself does not resolve, the kind and animation comparison is
            // skipped silently rather than reported.
            var original = find(kitAbility);
            if (original is not null && (variantDef.Kind != original.Kind || variantDef.Animation != original.Animation))
                yield return $"{owner} replaces '{kitAbility}' with '{variant}', which is no {original.Kind} of the {original.Animation} animation like it.";
            if (kits.Any(k => k.Basic == variant || k.First == variant || k.Second == variant))
                yield return $"{owner} replaces '{kitAbility}' with '{variant}', a kit's own ability.";
            // Duplicates are counted over the whole map, so {a→x, b→x} reports x twice, once while
            // checking a and once while checking b.
            if (Abilities.Count(a => a.Value == variant) > 1)
                yield return $"{owner} uses '{variant}' for more than one ability.";
        }
    }

    /// <summary>The weapon's thrown item's visual per model.</summary>
    public IReadOnlyDictionary<string, string> Projectiles { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Falls back to the model itself as the key when the set has no override for it.
    /// </summary>
    public string Projectile(string model) => Projectiles.TryGetValue(model, out var key) ? key : model;
}

/// <summary>One kit of a weapon: its name and the ability each slot fires.</summary>
public sealed record WeaponKitDef(string Id, string Name, string Basic, string First, string Second)
{
    /// <summary>
    /// Only the three named slots map to abilities; any other value, such as an integer cast to
    /// AbilitySlot, throws.
    /// </summary>
    public string AbilityOf(AbilitySlot slot) => slot switch
    {
        AbilitySlot.Basic => Basic,
        AbilitySlot.First => First,
        AbilitySlot.Second => Second,
        _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "Unknown ability slot."),
    };
}
