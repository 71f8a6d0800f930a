using Game.Core.Economy;
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Client → Server: one page of the auction house's open lots, filtered and sorted.
/// </summary>
/// <param name="Search">Client number for the search, echoed by the AuctionPage that answers it.</param>
/// <param name="Name">Text the gear's name must hold; empty matches every lot.</param>
/// <param name="AfterKey">Sort key of the last lot already shown, 0 for the first page.</param>
/// <param name="AfterId">Auction id of the last lot already shown, 0 for the first page.</param>
[MemoryPackable]
public sealed partial record SearchAuctionsCommand(
    int Search,
    string? Name,
    byte Tier,
    byte Rarity,
    int MinLevel,
    int MaxLevel,
    int MinPrice,
    int MaxPrice,
    int MaxMinutes,
    AuctionSort Sort,
    long AfterKey,
    long AfterId) : IClientMessage;
