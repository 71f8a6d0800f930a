#nullable enable

using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client command to claim an auction item.
/// </summary>
[MemoryPackable]
public sealed partial record ClaimAuctionCommand(
    System.Guid RequestId,
    uint ObjectId,
    System.Guid GearId) : IClientMessage;
