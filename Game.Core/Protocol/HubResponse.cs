namespace Game.Core.Protocol;

/// The token and instance of the hub channel the client is moved to.
public sealed record HubResponse(string Token, string Instance);
