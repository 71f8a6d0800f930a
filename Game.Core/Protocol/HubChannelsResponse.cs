namespace Game.Core.Protocol;

/// The player limit and each channel's instance and player count, for the client's picker.
public sealed record HubChannelsResponse(int MaxPlayers, HubChannelInfo[] Channels);
