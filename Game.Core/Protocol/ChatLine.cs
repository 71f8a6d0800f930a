using MemoryPack;
using Game.Core.Social;

namespace Game.Core.Protocol;

/// <summary>
/// Server-push chat line.
/// </summary>
[MemoryPackable]
public sealed partial record ChatLine(
    ChatChannel Channel,
    string PlayerId,
    string Name,
    string Text
) : IServerMessage;
