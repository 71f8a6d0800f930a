using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record LoadWorkshopCommand(uint ObjectId, ItemId Input, int Count, int Recipe = -1) : IClientMessage;

[MemoryPackable]
public sealed partial record ChooseLayoutCommand(byte Layout) : IClientMessage;

[MemoryPackable]
public sealed partial record LettersCommand(LettersAction Action) : IClientMessage;

[MemoryPackable]
public sealed partial record NameIslandCommand(string Name) : IClientMessage;

[MemoryPackable]
public sealed partial record BuyTalentCommand(string Node) : IClientMessage;
