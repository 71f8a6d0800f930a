using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Sent to the affected player when their group state mutates - invited,
/// joined, kicked, leader changed, etc. Carries the leader id and the full
/// member list so the client doesn't have to chase additional requests.
/// </summary>
[MemoryPackable]
public sealed partial record GroupChanged(
    string LeaderId,
    GroupMember[] Members) : IServerMessage;

[MemoryPackable]
public sealed partial record GroupMember(
    string PlayerId,
    string Name,
    int    EntityId,
    bool   Online,
    Social.SocialPlace Place = Social.SocialPlace.Offline);
