/*
 * Records pairing a connect token with the zone, dungeon or hub address it was issued for.
 */
using Game.Core.Dungeons;
using Game.Core.Hub;
using Game.Core.Security;
using Game.Core.Zones;

namespace Game.Net;

public sealed record ZoneTicket(ConnectToken Token, ZoneAddress Address);

public sealed record DungeonTicket(ConnectToken Token, DungeonAddress Address);

public sealed record HubTicket(ConnectToken Token, HubAddress Address);
