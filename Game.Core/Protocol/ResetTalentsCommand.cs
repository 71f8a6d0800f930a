using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// 重置天赋命令 - 客户端→服务器
/// v0.11.12 新增：玩家洗点，重置所有已投入的天赋点
/// </summary>
[MemoryPackable]
public sealed partial record ResetTalentsCommand : IClientMessage;
