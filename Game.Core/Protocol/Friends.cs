using MemoryPack;
using Game.Core.Social;

namespace Game.Core.Protocol;

/// <summary>Your full social state.</summary>
[MemoryPackable]
public sealed partial record FriendsChanged(
    FriendEntry[] Friends,
    PlayerEntry[] Incoming,
    PlayerEntry[] Outgoing,
    PlayerEntry[] Blocked,
    VisitPolicy Visits,
    GuildInviteEntry[] GuildInvites) : IServerMessage;

/// <summary>Someone you might add — an incoming request, an outgoing one, or one you blocked.</summary>
[MemoryPackable]
public sealed partial record PlayerEntry(string PlayerId, string Name);

/// <summary>A friend, with their presence.</summary>
[MemoryPackable]
public sealed partial record FriendEntry(string PlayerId, string Name, SocialPlace Place);
