using System.Collections.Generic;

namespace Game.Core.Zones;

/// <param name="Enemies">Each is a variant id (e.g. `bear`) or a category bucket (e.g. `chthonic`) rolled per spawn.</param>
/// <param name="Count">Mobs per wave.</param>
/// <param name="SpawnRadius">Meters from the living player.</param>
/// <param name="Loot">Enemy loot table id for spawned mobs; falls back to roaming-mob-loot.</param>
public sealed record ZoneEventDef(string Id, string Name, double FirstSeconds, double IntervalSeconds,
    double DurationSeconds, IReadOnlyList<string> Enemies, int Count, float SpawnRadius, string Loot);
