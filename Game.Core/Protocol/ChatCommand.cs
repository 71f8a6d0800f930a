using Game.Core.Social;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client → Server: a chat line. Target names the whispered player and is empty on every other
/// channel.
/// </summary>
[MemoryPackable]
public sealed partial record ChatCommand(ChatChannel Channel, string Target, string Text) : IClientMessage;
