using Game.Core.Dungeons;
using MemoryPack;

namespace Game.Core.Protocol;

// Pushed to a player on joining a dungeon — the map's shape, not its enemies. The enemies
// match per-room population states already pushed, so they're reconstructible locally from
// (difficulty, seed) copied here: no need to ship thousands of definitions over the wire.
// Theme rides along for shells that skin walls by dungeon color; shells ignore when unskinned.
[MemoryPackable]
public sealed partial record DungeonWelcome(
	[property: MemoryPackOrder(0)] DungeonTheme Theme,
	[property: MemoryPackOrder(1)] int Difficulty,
	[property: MemoryPackOrder(2)] int Seed,
	[property: MemoryPackOrder(3)] int MaxPlayers,
	[property: MemoryPackOrder(4)] DungeonRoomState[] Rooms
) : IServerMessage;
