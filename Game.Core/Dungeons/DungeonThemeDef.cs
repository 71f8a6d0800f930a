namespace Game.Core.Dungeons;

using System.Collections.Generic;
using Game.Core.Zones;

// Content for one dungeon theme: enemy groups, boss, guardian, and reward
// contents.
public sealed record DungeonThemeDef(
    DungeonTheme Theme,
    string Id,
    string Name,
    IReadOnlyList<string> Enemies,
    string Boss,
    string Core,
    int CoreMin,
    int CoreMax,
    string Blueprint,
    ZoneTier Tier = ZoneTier.Meadow,
    LootTableDef Chest = null,
    // Final enemy for runs that are not large; empty by default.
    string Guardian = "")
{
    // Large runs end with the boss; every other size ends with the guardian.
    public string FinalEnemy(DungeonSize size)
        => size == DungeonSize.Large ? Boss : Guardian;
}
