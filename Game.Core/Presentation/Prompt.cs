/*
 * Builds the title and action lines that tell the player which key does what for placed objects,
 * building, moving, portals and dungeon entrances. Each method returns a title paired with a line
 * of key actions separated by three spaces. Keys are offered only when the definition, object or
 * lock state allows them.
 */
using System;
using System.Collections.Generic;
using Game.Core.Content;
using Game.Core.Dungeons;
using Game.Core.Island;
using Game.Core.Zones;

namespace Game.Core.Presentation;

/// <summary>The line that tells the player what acting on something does — the discoverable half of
/// every interaction.</summary>
public static class Prompt
{
    /// <summary>
    /// Three spaces between actions; BuildActions and ForPortal use the same three-space literal
    /// written out.
    /// </summary>
    private const string Separator = "   ";

    /// <summary>What acting on a placed object does, as a title and an action line: harvest, open or
    /// use, pick up and move, each with its key.</summary>
    public static (string Title, string Actions) ForObject(ObjectDef definition, PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(obj);
        var actions = new List<string>();
        // Only objects whose definition has a harvest node offer Harvest. While HarvestedAt is
        // set, the line shows "Regrowing" with no key.
        if (definition.Node is not null)
            actions.Add(obj.HarvestedAt is null ? "[LMB] Harvest" : "Regrowing");
        if (definition.Category is ObjectCategory.Producer or ObjectCategory.Workshop) actions.Add("[E] Open");
        // Open and Use both use E, and these category sets do not overlap, so at most one of them
        // appears.
        if (definition.Category is ObjectCategory.Workbench or ObjectCategory.FishingPool or ObjectCategory.HuntingGround
            or ObjectCategory.ProspectingVein) actions.Add("[E] Use");
        if (PlacementRules.IsPickable(definition, obj)) actions.Add("[Shift+E] Pick up");
        if (PlacementRules.IsMovable(definition)) actions.Add("[G] Move");
        // With no action allowed, the title comes with an empty action line.
        return (definition.Name, string.Join(Separator, actions));
    }

    /// <summary>The line for building: what is held and how many, and the keys to place it.</summary>
    public static (string Title, string Actions) ForBuild(string itemName, int count, bool valid) =>
        (string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{itemName} x{count}"),
            BuildActions("[LMB] Place", valid));

    /// <summary>The line for setting a moved object down.</summary>
    public static (string Title, string Actions) ForMove(string objectName, bool valid) =>
        ($"Moving {objectName}", BuildActions("[LMB] Set down", valid));

    /// <summary>The placement line's action tail, shared by new builds and moves.</summary>
    private static string BuildActions(string place, bool valid) =>
        (valid ? place + Separator : "") + "[R] Rotate   [RMB] Cancel";

    /// <summary>What stepping through a portal does now: the stage's name and either a prompt to
    /// travel or why going is stopped. <paramref name="lockOf"/> is the game's own decision for the
    /// target, which this line is told rather than allowed to question.</summary>
    public static (string Title, string Actions) ForPortal(ZoneRules rules, ZoneStage target, Func<ZoneStage, StageLock> lockOf)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(lockOf);
        // The lock is asked for once and that one answer decides the whole line.
        var lockNow = lockOf(target);
        if (lockNow is StageLock.None)
            return ($"Enter portal: {rules.NameOf(target)}", "[E] Travel");
        // A Portal lock shows "Opening..." instead of the world map's explanation.
        var reason = lockNow == StageLock.Portal ? "Opening..." : WorldMap.WhyLocked(rules, target, lockNow, null);
        // A locked portal changes the title from "Enter portal:" to "Portal to" and offers the
        // world map in place of travel.
        return ($"Portal to {rules.NameOf(target)}", reason + "   [E] World map");
    }

    /// <summary>The approach line for a dungeon entrance: which dungeon waits there and what kind of
    /// dungeon it is.</summary>
    public static (string Title, string Actions) ForGate(ZoneRules rules, DungeonRules dungeons, ZoneStage stage)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(dungeons);
        // The title is the theme picked from the stage's biome. The action line puts the dungeon
        // kind before the enter key.
        return (dungeons.Theme(DungeonAddress.ThemeOf(stage.Biome)).Name, $"{WorldMap.DungeonKind(rules, stage)}   [E] Enter the dungeon");
    }
}
