namespace Game.Core.Hub;

/// <summary>A channel as the picker sees it: the world, its server, and how many seats are taken.</summary>
public readonly record struct HubChannel(HubAddress Address, string ServerId, int Seats);
