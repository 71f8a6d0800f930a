using Game.Core.Content;

namespace Game.Core.Progression;

/// <summary>The effect a weapon roll drew: its index, its definition and the value rolled.</summary>
public readonly record struct RolledEffect(int Index, WeaponEffectDef Def, double Value);
