/*
 * Frames every message as a one-byte direction marker followed by the MemoryPack body, written
 * either into a fresh array or straight into a caller's buffer writer. Decoding checks the marker
 * first, then requires the body to deserialize to a non-null message that uses every byte. Each
 * failure is reported as MemoryPackSerializationException, so callers handle one error type.
 */
using MemoryPack;

namespace Game.Core.Protocol;

/// <summary>
/// Turns the protocol messages into bytes and back.
/// </summary>
/// <remarks>
/// <para>
/// One byte ahead of each message marks the direction it travels in, so that
/// bytes meant for one side are told apart from the other side's on the way
/// back in, and a packet sent in the wrong direction is named for what it is.
/// </para>
/// <para>
/// This is the wire format itself, not a convenience for the in-process loopback:
/// it is written the same way whatever turns out to go under it, so the server,
/// the client, and the codec tests agree on it by compiling the same method.
/// </para>
/// </remarks>
public static class MessageCodec
{
    /// <summary>The byte a <see cref="IClientMessage"/> is prefixed with.</summary>
    public const byte ClientMarker = (byte) 'C';

    /// <summary>The byte a <see cref="IServerMessage"/> is prefixed with.</summary>
    public const byte ServerMarker = (byte) 'S';

    /// <summary>The bytes of a message sent by a client.</summary>
    public static byte[] Encode(IClientMessage message) =>
        Prefix(ClientMarker, MemoryPackSerializer.Serialize(message));

    /// <summary>The bytes of a message sent by the server.</summary>
    public static byte[] Encode(IServerMessage message) =>
        Prefix(ServerMarker, MemoryPackSerializer.Serialize(message));

    /// <summary>
    /// Like <see cref="Encode(IServerMessage)"/>, but writes straight into the
    /// writer a transport's own send loop advances, rather than through an
    /// intermediate array first.
    /// </summary>
    /// <remarks>
    /// The websocket send loop hands a whole batch of a socket's queued
    /// messages' bytes to one send, so encoding each message straight in avoids
    /// one more buffer rented and copied per message than going through
    /// <see cref="Encode(IServerMessage)"/>'s array first.
    /// </remarks>
    public static void Encode<TWriter>(IServerMessage message, TWriter writer)
        where TWriter : class, System.Buffers.IBufferWriter<byte>
    {
        // GetSpan(1) guarantees room for the marker; Advance must come before serializing so the
        // body lands after it in the same writer.
        var span = writer.GetSpan(1);
        span[0] = ServerMarker;
        writer.Advance(1);
        MemoryPackSerializer.Serialize(in writer, in message);
    }

    /// <summary>Reads a client's message back; throws <see cref="MemoryPackSerializationException"/> on bytes not written this way.</summary>
    public static IClientMessage DecodeClient(ReadOnlySpan<byte> bytes) => Decode<IClientMessage>(bytes, ClientMarker);

    /// <summary>Reads the server's message back; throws <see cref="MemoryPackSerializationException"/> on bytes not written this way.</summary>
    public static IServerMessage DecodeServer(ReadOnlySpan<byte> bytes) => Decode<IServerMessage>(bytes, ServerMarker);

    /// <summary>
    /// Copies the body one byte along: a 5-byte body becomes 6 bytes with the marker at index 0.
    /// </summary>
    private static byte[] Prefix(byte marker, byte[] body)
    {
        var encoded = new byte[body.Length + 1];
        encoded[0] = marker;
        body.CopyTo(encoded, 1);
        return encoded;
    }

    private static T Decode<T>(ReadOnlySpan<byte> bytes, byte marker) where T : class
    {
        // Checked first because reading byte 0 of an empty span would throw an index exception
        // instead of the serializer's error type.
        if (bytes.IsEmpty)
            throw new MemoryPackSerializationException("The packet is empty.");
        // Server bytes starting with 'S' that are passed to DecodeClient stop here, before the
        // body is read.
        if (bytes[0] != marker)
            throw new MemoryPackSerializationException("The packet is for the other direction.");
        var body = bytes[1..];
        // Starts null so MemoryPack creates the instance; the return value is how many body bytes
        // it consumed.
        T? message = default;
        int read;
        try
        {
            read = MemoryPackSerializer.Deserialize(body, ref message);
        }
        catch (OverflowException exception)
        {
            // MemoryPack can fail on a bad length prefix with an overflow; it is
            // turned into the serializer's own error type so that a malformed
            // packet costs only that packet rather than the connection.
            throw new MemoryPackSerializationException("The packet is malformed.", exception);
        }
        // A serialized null reference would otherwise reach callers that expect a message.
        if (message is null)
            throw new MemoryPackSerializationException("The bytes encode a null message.");
        // A 10-byte body that deserializes after 8 bytes is rejected, so trailing data never
        // passes silently.
        if (read != body.Length)
            throw new MemoryPackSerializationException("The packet has leftover bytes.");
        return message;
    }
}
