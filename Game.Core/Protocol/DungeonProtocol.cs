using Game.Core.Dungeons;
using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record DungeonRoomChanged(int Room, DungeonRoomState State) : IServerMessage;

[MemoryPackable]
public sealed partial record PlayerDowned(int EntityId, float Seconds) : IServerMessage;

[MemoryPackable]
public sealed partial record ReviveChanged(int EntityId, int ReviverId, float Seconds) : IServerMessage;

[MemoryPackable]
public sealed partial record DungeonWiped(float Seconds) : IServerMessage;
