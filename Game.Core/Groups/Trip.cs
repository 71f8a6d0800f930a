/*
 * Defines immutable records for group travel. TripGoal fits every kind of destination into one
 * shape: its factories fill the fields a kind does not use with constants, and a dungeon's stage
 * is recovered by parsing the address string rather than stored. TripView embeds a TripGoal as one
 * player's snapshot, while DungeonPass, ReleasedSeats and TripLimits stand alone. TripGoal and
 * TripView compare by field values, so two goals built from equal inputs are equal.
 */
using System;
using System.Collections.Generic;

#pragma warning disable CA2225 // record members are positional state, not operators.

namespace Game.Core.Groups;

/// <summary>
/// A destination that travel can end at: a zone, a dungeon, a hub or an island.
/// </summary>
public sealed record TripGoal(
	TripKind Kind,
	Zones.ZoneTier Tier,
	Dungeons.DungeonTheme Theme,
	int Difficulty,
	/// <summary>The place's opaque address: zone id, hub id, island owner id, or dungeon address.</summary>
	string Instance,
	/// <summary>Where a dungeon trip was started from. Null for other goals.</summary>
	string? From)
{
	/// <summary>The dungeon's stage, or the default when the goal is not a dungeon or its address does not parse.</summary>
	public Zones.ZoneStage Stage => Kind == TripKind.Dungeon && Dungeons.DungeonAddress.TryParse(Instance, out Dungeons.DungeonAddress instance) ? instance.Stage : default;

	/// <summary>
	/// Only the tier and id come from the address; theme, difficulty and From are fixed. Because
	/// Kind is Zone, Stage always returns the default for these goals.
	/// </summary>
	public static TripGoal Zone(Zones.ZoneAddress address) => new(TripKind.Zone, address.Tier, Dungeons.DungeonTheme.SunkenCrypt, 0, address.Id, From: null);

	/// <summary>A hub goal; the tier and theme fields are zoning fields a hub never reads, so they stay constant.</summary>
	public static TripGoal Hub(Hub.HubAddress address) => new(TripKind.Hub, Zones.ZoneTier.Meadow, Dungeons.DungeonTheme.SunkenCrypt, 0, address.Id, From: null);

	/// <summary>An island goal; the tier and theme fields are zoning fields an island never reads, so they stay constant.</summary>
	public static TripGoal Island(string ownerId) => new(TripKind.Island, Zones.ZoneTier.Meadow, Dungeons.DungeonTheme.SunkenCrypt, 0, ownerId, From: null);

	/// <summary>
	/// The Tier slot carries the stage's biome, and Instance holds the address id. Stage later
	/// re-parses Instance with DungeonAddress.TryParse, so it yields a real stage only if that id
	/// parses back as a dungeon address.
	/// </summary>
	public static TripGoal Dungeon(Dungeons.DungeonAddress address, string? from) => new(TripKind.Dungeon, address.Stage.Biome, address.Theme, address.Difficulty, address.Id, from);
}

/// <summary>
/// One trip as one player sees it: where it is going, where it stands, and how long its current
/// window runs.
/// </summary>
public sealed record TripView(
	/// <summary>The player this snapshot was cut for.</summary>
	string PlayerId,
	/// <summary>The id that identifies the trip.</summary>
	uint Id,
	TripGoal Goal,
	TripPhase Phase,
	/// <summary>The leader's name, or null.</summary>
	string? LeaderName,
	/// <summary>Seconds left in the current window; <c>0</c> when there is no window.</summary>
	float SecondsLeft,
	/// <summary>Seats committed to the trip, the leader included.</summary>
	int Coming,
	/// <summary>Seats it asked for, the leader included.</summary>
	int Asked,
	/// <summary>The departure underneath this trip.</summary>
	uint Departure);

/// <summary>
/// One player's pass to a dungeon the server has already started: the id to send, where it was
/// started from, and whether the panel behind it may open a new one.
/// </summary>
public sealed record DungeonPass(string Instance, string? From, bool MayOpen);

/// <summary>Seats out of a dungeon: the group's instance, and the players who left it.</summary>
public sealed record ReleasedSeats(string Instance, IReadOnlyList<string> Players);

/// <summary>The time bounds on trips: how long a leader has to commit, to go once told, for a locked place to open, and how long a trip lives.</summary>
public sealed record TripLimits
{
	/// <summary>
	/// The property is init-only, so each default of 20 seconds here and below holds unless an
	/// object initializer or a with expression replaces it.
	/// </summary>
	public TimeSpan Confirm { get; init; } = TimeSpan.FromSeconds(20);

	public TimeSpan GoWindow { get; init; } = TimeSpan.FromSeconds(20);

	/// <summary>
	/// At two minutes by default, this window is six times Confirm: 120 seconds against 20.
	/// </summary>
	public TimeSpan OpenWindow { get; init; } = TimeSpan.FromMinutes(2);

	/// <summary>
	/// At one hour by default, this is 3600 seconds, thirty times OpenWindow.
	/// </summary>
	public TimeSpan Lifetime { get; init; } = TimeSpan.FromHours(1);
}
