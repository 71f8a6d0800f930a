namespace Game.Core.Protocol;

/// One channel's instance, channel number and player count.
public sealed record HubChannelInfo(
	string Instance,
	int Channel,
	int Players);
