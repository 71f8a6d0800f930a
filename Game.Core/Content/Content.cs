/*
 * Names the content codes for abilities, effects, gear, items, placed objects, telegraphs and
 * weapon modifiers. Each enum is backed by byte, so every code fits in one byte. Every member has
 * an explicit number, so reordering the declarations changes no value, and renaming a member keeps
 * its number. Where an enum has a None member, it sits at 0, which is also the enum's default
 * value.
 */
namespace Game.Core.Content;

/// <summary>The animation an ability plays.</summary>
public enum AbilityAnimation : byte
{
    Swing = 0,
    Draw = 1,
    Cast = 2,
    Stab = 3,
    Heave = 4,
}

/// <summary>How an ability reaches its targets.</summary>
public enum AbilityKind : byte
{
    Melee = 0,
    Projectile = 1,
    GroundArea = 2,
    Line = 3,
}

/// <summary>The slot an ability is equipped to.</summary>
public enum AbilitySlot : byte
{
    /// <summary>
    /// Basic, First, Second and Set take 0 to 3. A byte above 3 casts to a value with no name, so a
    /// stored slot needs a range check before it is trusted.
    /// </summary>
    Basic = 0,
    First = 1,
    Second = 2,
    Set = 3,
}

/// <summary>What an effect does once it triggers.</summary>
public enum EffectOutcome : byte
{
    Buff = 0,
    DamageBonus = 1,
    Heal = 2,
    Status = 3,
    Strike = 4,
    Penetration = 5,
}

/// <summary>When an effect triggers.</summary>
public enum EffectTrigger : byte
{
    /// <summary>
    /// Always is 0, so an effect whose trigger field is left at its default triggers Always.
    /// </summary>
    Always = 0,
    OnHit = 1,
    OnCrit = 2,
    OnAbility = 3,
    OnKill = 4,
    OnHurt = 5,
    OnDodge = 6,
}

/// <summary>Where a piece of gear is worn.</summary>
public enum GearSlot : byte
{
    /// <summary>
    /// Weapon is 0, so an unset GearSlot reads as Weapon rather than as no slot.
    /// </summary>
    Weapon = 0,
    Chest = 1,
    Ring = 2,
    Helmet = 3,
    Boots = 4,
    Amulet = 5,
}

/// <summary>What kind of thing an item is.</summary>
public enum ItemKind : byte
{
    Resource = 0,
    Placeable = 1,
    Gear = 2,
}

/// <summary>The machine class of a placed object.</summary>
public enum ObjectCategory : byte
{
    Node = 0,
    Workbench = 1,
    Producer = 2,
    Decor = 3,
    Forge = 4,
    TownHall = 5,
    Warehouse = 6,
    Workshop = 7,
    Wild = 8,
    Home = 9,
    Park = 10,
    Shop = 11,
    FishingPool = 12,
    HuntingGround = 13,
    ProspectingVein = 14,
}

/// <summary>How the areas of a telegraph are laid out.</summary>
public enum TelegraphPattern : byte
{
    None = 0,
    Scatter = 1,
    Ring = 2,
}

/// <summary>Where a telegraph is centred.</summary>
public enum TelegraphPlacement : byte
{
    Self = 0,
    Target = 1,
}

/// <summary>The shape a telegraph covers.</summary>
public enum TelegraphShape : byte
{
    Circle = 0,
    Cone = 1,
    Line = 2,
}

/// <summary>Which of a weapon's effects is meant.</summary>
public enum WeaponEffectSlot : byte
{
    Passive = 0,
    First = 1,
    Second = 2,
}

/// <summary>A modifier a weapon can carry.</summary>
public enum WeaponMod : byte
{
    /// <summary>
    /// None at 0 is the default, and the named modifiers run from Trail at 1 to Ward at 30.
    /// </summary>
    None = 0,
    Trail = 1,
    Detonate = 2,
    Wildfire = 3,
    Shards = 4,
    Freeze = 5,
    Grove = 6,
    Root = 7,
    Echo = 8,
    Blink = 9,
    Resonance = 10,
    Chain = 11,
    Heft = 12,
    Frostbite = 13,
    Stoneskin = 14,
    Sunlit = 15,
    Heat = 16,
    Reaping = 17,
    BeeStings = 18,
    Barkskin = 19,
    Static = 20,
    RiftScar = 21,
    MireVenom = 22,
    FirstStrike = 23,
    Crystallize = 24,
    Bulwark = 25,
    Rage = 26,
    Volley = 27,
    Runes = 28,
    Pyre = 29,
    Ward = 30,
}
