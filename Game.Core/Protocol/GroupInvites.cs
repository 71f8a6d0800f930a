using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Lists the group invites the server is still holding for the player.
/// Each invite has its own <see cref="GroupInvites.Invites"/> entry.
/// </summary>
[MemoryPackable]
public sealed partial record GroupInvites(
    GroupInvite[] Invites) : IServerMessage;
