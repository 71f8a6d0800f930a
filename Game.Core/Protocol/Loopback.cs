/*
 * Builds two crossed connections over shared in-memory queues, so what one end sends the other end
 * receives, in order. Nothing moves until the receiving side calls TryReceive; direct mode hands
 * over the same message objects, while serialized mode encodes on send and decodes on receive
 * through MessageCodec.
 */
using System.Diagnostics.CodeAnalysis;

namespace Game.Core.Protocol;

/// <summary>
/// A connection pair held in one process, for the host that serves and the
/// client that plays in the same process.
/// </summary>
/// <remarks>
/// Holds no state of its own, so it does not read the timer and the tests can
/// run it as far as they wish in no time at all. Each side is synchronous and
/// touched from one thread, which is the whole frame loop here; the serialized
/// mode exists so the tests push what a client is sent through the same codec a
/// socket would, and no check passes by accident of handing over objects.
/// </remarks>
public static class Loopback
{
    /// <summary>
    /// Gets the two ends: the client's from it, and the server's.
    /// </summary>
    /// <param name="serialize">Whether to send the wire bytes rather than the messages.</param>
    public static (IConnection<IClientMessage, IServerMessage> Client,
                   IConnection<IServerMessage, IClientMessage> Server) CreatePair(bool serialize = false)
    {
        if (!serialize)
        {
            // The queues are named by destination: the client sends into toServer and the server
            // receives from it, and the reverse holds for toClient, which is why the arguments are
            // swapped between the two ends.
            var toServer = new Queue<IClientMessage>();
            var toClient = new Queue<IServerMessage>();
            return (new DirectConnection<IClientMessage, IServerMessage>(toServer, toClient),
                    new DirectConnection<IServerMessage, IClientMessage>(toClient, toServer));
        }
        var clientSent = new Queue<byte[]>();
        var serverSent = new Queue<byte[]>();
        return (new SerializingConnection<IClientMessage, IServerMessage>(
                    clientSent, serverSent, MessageCodec.Encode, MessageCodec.DecodeServer),
                new SerializingConnection<IServerMessage, IClientMessage>(
                    serverSent, clientSent, MessageCodec.Encode, MessageCodec.DecodeClient));
    }

    /// <summary>
    /// Send only enqueues; TryReceive returns false on an empty queue and otherwise the oldest
    /// message.
    /// </summary>
    private sealed class DirectConnection<TOut, TIn>(Queue<TOut> outgoing, Queue<TIn> incoming) : IConnection<TOut, TIn>
    {
        public void Send(TOut message) => outgoing.Enqueue(message);
        public bool TryReceive([MaybeNullWhen(false)] out TIn message) => incoming.TryDequeue(out message);
    }

    private sealed class SerializingConnection<TOut, TIn>(
        Queue<byte[]> outgoing,
        Queue<byte[]> incoming,
        Func<TOut, byte[]> encode,
        Func<ReadOnlySpan<byte>, TIn> decode) : IConnection<TOut, TIn>
    {
        public void Send(TOut message) => outgoing.Enqueue(encode(message));
        /// <summary>
        /// Decoding happens here rather than in Send, so a codec error surfaces at the receiver
        /// after the bytes are already dequeued, and the next call moves on to the following
        /// packet.
        /// </summary>
        public bool TryReceive([MaybeNullWhen(false)] out TIn message)
        {
            if (!incoming.TryDequeue(out var bytes))
            {
                message = default;
                return false;
            }
            message = decode(bytes);
            return true;
        }
    }
}
