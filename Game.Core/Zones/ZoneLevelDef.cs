namespace Game.Core.Zones;

using Dungeons;
using System.Collections.Generic;

/// <summary>
/// One level of a zone's tier: an <see cref="Island.IslandMap"/> pocket, ranked by how present it is, with its
/// <b>named</b> directed links to other level ids. A link name is the direction the traveller takes (<c>"east"</c>,
/// <c>"north"</c>, … a cardinal), and <see cref="Zone.ExitTarget"/> matches <see cref="Island.IslandConnection.Direction"/>
/// verbatim — there is no hidden vocabulary. A level with no <see cref="Exits"/> is terminal; a link whose signal
/// sits on low ground is a <b>side</b> path.
/// </summary>
/// <param name="Name">
/// Display name override for the level — <see langword="null"/> to use the zone's name. A zone's levels are
/// rooms, not worlds, and a tier-authored name on a room would be lore noise, so this is a <b>session</b>
/// concern: the editor has no field for it (values are authored in the JSON) and the chunk author ignores it.
/// </param>
/// <param name="Start">
/// The zone's entry level — <see cref="Game.Core.World.ZoneSession"/> starts here. Exactly one level in a
/// tier should carry it; <see langword="false"/> means not the entry.
/// </param>
/// <param name="Enemies">
/// Named enemy pool — each level's spawns are drawn from the <b>full registry</b> (not just this level's
/// rostered instances), so every enemy roams the whole island and a level is distinguished by its pool. New
/// enemies become zone-reachable automatically; <c>null</c> keeps the legacy parade-everything behaviour.
/// </param>
/// <param name="DungeonSize">
/// Runtime-generated multi-room layout — <see langword="null"/> keeps the static one-room level. The editor
/// authors this as <c>solo</c>/<c>duo</c>/<c>party</c>.
/// </param>
public sealed record ZoneLevelDef(
    int Id,
    int Rank,
    IReadOnlyList<ZoneStage> Exits,
    bool Boss = false,
    bool Side = false,
    string? Name = null,
    bool Start = false,
    DungeonSize? DungeonSize = null,
    IReadOnlyList<string>? Enemies = null);
