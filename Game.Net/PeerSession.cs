/*
 * Wraps one LiteNetLib peer on the host. Send encodes a server message into a per-thread buffer,
 * picks a lane, seals the payload through the session's secure channel and hands it to the peer;
 * it closes the session when the reliable backlog grows past its limit. Incoming packets come in
 * through Receive and pass to a MessageReceiver that opens, decodes, validates and rate-limits
 * them, so TryReceive yields only admitted messages. Close tells the client its reason once;
 * MarkClosed disposes the channel.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using Game.Core.Protocol;
using Game.Core.Security;
using LiteNetLib;

namespace Game.Net;

/// <summary>One connected player from the host's point of view.</summary>
public sealed class PeerSession : IConnection<IServerMessage, IClientMessage>, IRoundTripSource
{
    private readonly SecureChannel _channel;
    private readonly MessageReceiver<IClientMessage> _receiver;
    private readonly CommandRateLimit _commands;
    private readonly int _maxReliableQueue;

    // Two per-thread scratch buffers so Send() makes no per-packet allocations: the payload is
    // serialised into the first and then sealed into the packet in the second.
    [ThreadStatic] private static ArrayBufferWriter<byte>? t_payload;
    [ThreadStatic] private static byte[]? t_packet;

    public bool IsOpen { get; private set; } = true;

    /// <summary>Round trip time in milliseconds as measured by LiteNetLib, null until it has a measurement.</summary>
    public double? RoundTripMs => Peer.RoundTripTime <= 0 ? null : Peer.RoundTripTime;

    internal PeerSession(NetPeer peer, TokenClaims claims, SecureChannel channel, int maxBadPackets, CommandRateLimit commands, int maxReliableQueue)
    {
        Peer = peer;
        Claims = claims;
        _channel = channel;
        _commands = commands;
        _maxReliableQueue = maxReliableQueue;
        // Admit is passed in, so a command the rate limit refuses counts as a bad packet as well.
        // Enough refusals close the session as TooManyBadPackets.
        _receiver = new MessageReceiver<IClientMessage>(
            channel,
            MessageCodec.DecodeClient,
            MessageValidation.IsValid,
            maxBadPackets,
            admit: Admit);
    }

    public TokenClaims Claims { get; }
    internal NetPeer Peer { get; }
    public int BadPackets => _receiver.BadPackets;

    /// <summary>Reliable packets still waiting for the wire: the backlog a slow link lets pile up.</summary>
    internal int QueuedReliable => Peer.GetPacketsCountInReliableQueue(0, ordered: false)
        + Peer.GetPacketsCountInReliableQueue(0, ordered: true);

    /// <summary>
    /// Why the player left, when they did - even when LiteNetLib reports its own reason instead
    /// (a queue overflow propagates as a plain local termination).
    /// </summary>
    internal CloseReason? ClosedBy { get; private set; }

    public void Send(IServerMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!IsOpen)
        {
            return;
        }

        var payload = t_payload ??= new ArrayBufferWriter<byte>(1024);
        payload.ResetWrittenCount();
        MessageCodec.Encode(message, payload);

        var lane = LaneDelivery.Choose(MessageLanes.Of(message), payload.WrittenCount, Peer);
        // The packet buffer gets 25 bytes beyond the payload, the same margin LaneDelivery.Choose
        // adds for the datagram limit. It only ever grows and is at least 1024 bytes: a 3000-byte
        // payload makes it 3025.
        var bufferNeeded = payload.WrittenCount + SecureChannel.Overhead;
        if (t_packet is null || t_packet.Length < bufferNeeded)
        {
            t_packet = new byte[Math.Max(bufferNeeded, 1024)];
        }
        var packetLength = _channel.Seal(lane, payload.WrittenSpan, t_packet);
        Peer.Send(t_packet, 0, packetLength, LaneDelivery.MethodOf(lane));

        // Checked after the send, so the message that crosses the limit is still queued. Movement
        // sends skip the check, since their sequenced delivery does not go into the reliable
        // queues counted here.
        if (lane != Lane.Unreliable && QueuedReliable > _maxReliableQueue)
        {
            Close(CloseReason.SendQueueFull);
        }
    }

    public bool TryReceive([MaybeNullWhen(false)] out IClientMessage message) => _receiver.TryDequeue(out message);

    public void Close(CloseReason reason)
    {
        // The reason byte is all the client learns, so None is refused. A second Close is ignored,
        // and the first reason stays in ClosedBy.
        if (reason == CloseReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "A session closes for a reason.");
        }
        if (!IsOpen)
        {
            return;
        }
        IsOpen = false;
        ClosedBy = reason;
        // The byte rides in CloseInformation; the receiving client maps it to its CloseReason.
        Peer.Disconnect([(byte)reason]);
    }

    internal void Receive(ReadOnlySpan<byte> packet)
    {
        // Packets arriving after Close are dropped without being counted. The packet that reaches
        // the bad-packet limit closes the session with TooManyBadPackets.
        if (IsOpen && _receiver.Receive(packet))
        {
            Close(CloseReason.TooManyBadPackets);
        }
    }

    /// <summary>Movement and aim pass freely; every other command spends from the rate limit.</summary>
    private bool Admit(IClientMessage message) => message is MoveCommand or MoveBatch or AimCommand || _commands.TryTake();

    internal void MarkClosed()
    {
        // Leaves ClosedBy untouched, so a peer that left without Close keeps a null reason.
        IsOpen = false;
        _channel.Dispose();
    }
}

/// <summary>Where a message actually goes out, and with which LiteNetLib delivery method.</summary>
internal static class LaneDelivery
{
    /// <summary>
    /// Messages may ride the unreliable lane - but beyond the largest single datagram they would be
    /// dropped whole, so larger ones fall back to the reliable lane.
    /// </summary>
    public static Lane Choose(Lane preferred, int payloadLength, NetPeer peer) =>
        preferred == Lane.Unreliable && payloadLength + SecureChannel.Overhead > peer.GetMaxSinglePacketSize(DeliveryMethod.Sequenced)
            ? Lane.Reliable
            : preferred;

    /// <summary>
    /// Every lane other than Reliable and Urgent goes Sequenced, Unreliable included: lost packets
    /// are not resent, and older ones arriving after newer ones are dropped.
    /// </summary>
    public static DeliveryMethod MethodOf(Lane lane) => lane switch
    {
        Lane.Reliable => DeliveryMethod.ReliableOrdered,
        Lane.Urgent => DeliveryMethod.ReliableUnordered,
        _ => DeliveryMethod.Sequenced,
    };
}
