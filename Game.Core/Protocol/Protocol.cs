/*
 * Positional records with value equality, where ZoneRequest's trailing parameters default to no
 * return target, WithGroup false and level 1.
 */
namespace Game.Core.Protocol;

public sealed record PlayRequest(string Island);
public sealed record PlayResponse(string Token);
public sealed record ZoneRequest(int Tier, string? ReturnTo = null, bool WithGroup = false, int Level = 1);
public sealed record DungeonRequest(string Stage, int Difficulty);
