namespace Game.Core.Protocol;

/// The zone the client is moved to: its token, instance, tier and seed.
public sealed record ZoneResponse(
	string Token,
	string Instance,
	int Tier,
	int Seed);
