using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// The character is in a guild (<see cref="GuildId"/>, <see cref="Name"/> set) — or no
/// longer in one (<see cref="None"/>). <see cref="Members"/> is the roster.
/// </summary>
[MemoryPackable]
public sealed partial record GuildChanged(
    Guid GuildId,
    string? Name,
    string OwnId,
    GuildMemberEntry[]? Members
) : IServerMessage
{
    /// <summary>No guild — the client replaces its view with this shape.</summary>
    public static readonly GuildChanged None = new(Guid.Empty, "", "", []);
}
