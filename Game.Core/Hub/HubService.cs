/*
 * Numbers the hub's services from 1 to 5, leaving 0 with no name.
 */
namespace Game.Core.Hub;

/// <summary>A hub service’s kind.</summary>
public enum HubService : byte
{
    ZonePortal = 1,
    IslandPortal = 2,
    Exchange = 3,
    AuctionHouse = 4,
    Trader = 5,
}
