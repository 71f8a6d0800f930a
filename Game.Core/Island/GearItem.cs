using Game.Core.Content;
using MemoryPack;

namespace Game.Core.Island;

[MemoryPackable]
public sealed partial record GearItem(
  Guid Id,
  ItemId Item,
  int Level,
  int Phase = 0,
  int Refinement = 1,
  int Exp = 0);
