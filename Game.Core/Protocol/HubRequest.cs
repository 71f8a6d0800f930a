namespace Game.Core.Protocol;

/// A request to join the hub; a null channel when none has been chosen.
public sealed record HubRequest(
	string? Channel = null);
