using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>An open guild invite shown on a character.</summary>
[MemoryPackable]
public sealed partial record GuildInviteEntry(Guid GuildId, string GuildName, string InviterName);
