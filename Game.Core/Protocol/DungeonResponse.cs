namespace Game.Core.Protocol;

/// The dungeon instance for a token.
public sealed record DungeonResponse(string Token, string Instance);
