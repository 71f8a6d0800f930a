namespace Game.Core.Hub;

/// <summary>A seat handed out by the matchmaker: the world and the server that hosts it.</summary>
public readonly record struct HubSeat(HubAddress Address, string ServerId);
