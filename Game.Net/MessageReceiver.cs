/*
 * Turns raw packets into queued messages for one connection. The channel opens each packet, the
 * decode function parses it, and the validity check and the optional admit filter decide whether
 * it is queued. Every packet failing any step adds to a running bad-packet count. The owner drains
 * messages with TryDequeue and closes the connection when Receive reports the limit.
 */
using System.Buffers;
using Game.Core.Security;
using LiteNetLib;

namespace Game.Net;

/// <summary>
/// Opens, decodes and validates a connection's incoming packets and queues the messages; counts
/// the bad ones. It doesn't care whether the messages are server→client or client→server
/// (that's the session's wiring), only the message type - and what counts as a valid one for it.
/// </summary>
internal sealed class MessageReceiver<T> where T : class
{
    private readonly SecureChannel _channel;
    private readonly Func<ReadOnlySpan<byte>, T> _decode;
    private readonly Func<T, bool> _isValid;
    private readonly int _maxBadPackets;
    private readonly Func<T, bool>? _admit;
    private readonly Queue<T> _inbox;

    public MessageReceiver(SecureChannel channel, Func<ReadOnlySpan<byte>, T> decode, Func<T, bool> isValid, int maxBadPackets, Func<T, bool>? admit = null)
    {
        _channel = channel;
        _decode = decode;
        _isValid = isValid;
        _maxBadPackets = maxBadPackets;
        _admit = admit;
        _inbox = new Queue<T>();
    }

    public int BadPackets { get; private set; }

    /// <summary>Returns true once the player has sent too many bad packets and the connection should be closed.</summary>
    public bool Receive(ReadOnlySpan<byte> packet)
    {
        if (TryOpenMessage(packet, out var message) && (_admit is null || _admit(message)))
        {
            _inbox.Enqueue(message);
            return false;
        }

        BadPackets++;
        // Returns true for the packet that reaches the limit and for every bad one after it: with
        // a limit of 5, the fifth bad packet returns true. The count never goes down.
        return BadPackets >= _maxBadPackets;
    }

    public bool TryDequeue([System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out T message) => _inbox.TryDequeue(out message);

    /// <summary>Opens the packet and decodes it, rejecting anything that does not decode to a known, sane
    /// <typeparamref name="T"/> - a packet that authenticates (here on a secure channel, where only a peer
    /// holding this session's key can produce one) but carries an unknown type marker, garbled bytes or an
    /// impossible value still counts as bad rather than reaching the simulation.</summary>
    private bool TryOpenMessage(ReadOnlySpan<byte> packet, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? message)
    {
        message = null;
        byte[]? plain = null;
        // A wrong magic, corruption, or a replayed/stale sequence all come back as a rejection here.
        if (_channel.TryOpen(packet, out var lane, out plain) != OpenResult.Ok)
        {
            return false;
        }
        try
        {
            // Only MemoryPack serialisation errors count as bad packets; any other exception from
            // the decode function propagates to the caller of Receive.
            message = _decode(plain);
        }
        catch (MemoryPack.MemoryPackSerializationException)
        {
            return false;
        }
        // A message that decodes but fails validation is discarded here, so the admit filter never
        // sees it and it spends nothing from the rate limit.
        if (!_isValid(message))
        {
            message = null;
            return false;
        }
        return true;
    }
}
