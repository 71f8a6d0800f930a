/*
 * Encrypts outgoing and decrypts incoming session packets with one key for each direction. Seal
 * numbers packets per lane, writes lane and sequence into a 9-byte header, derives the nonce from
 * that header and seals the payload with the header as associated data. TryOpen rebuilds the same
 * nonce and checks the tag, and only then lets the lane's ReplayWindow accept the sequence. The
 * channel owns both keys and disposes them.
 */
using System.Buffers.Binary;

namespace Game.Core.Security;

/// <summary>
/// Verschlüsselter Kanal einer Sitzung (<see cref="AeadKey"/>).
/// <para>
/// Jedes Paket trägt Lane und Sequenz in einem Kopf, der als Zusatzdaten
/// authentisiert wird; der Empfang verwirft gefälschte und wiederholte Pakete.
/// </para>
/// <para>Nonces sind das Lane-Byte, ein fester Nullbereich und eine
/// 64-Bit-Sequenz; sie wiederholen sich nie, da eine Sequenz je Lane nicht
/// wiederverwendet wird.</para>
/// </summary>
public sealed class SecureChannel : IDisposable
{
    public const int HeaderSize = 1 + 8;
    /// <summary>
    /// Each packet is the payload plus 25 bytes, so a 100-byte payload becomes 125.
    /// </summary>
    public const int Overhead = HeaderSize + Aead.TagSize;
    const int Lanes = 3;

    readonly AeadKey _sendKey;
    readonly AeadKey _receiveKey;
    readonly int _maxPacketBytes;
    /// <summary>
    /// Last sequence sent on each lane, indexed by the lane byte and starting at 0.
    /// </summary>
    readonly ulong[] _sent = new ulong[Lanes];
    readonly ReplayWindow[] _windows = [new(), new(), new()];

    /// <summary>
    /// Die Schlüssel sind richtungsgebunden und müssen sich unterscheiden.
    /// </summary>
    public SecureChannel(AeadAlgorithm algorithm, ReadOnlySpan<byte> sendKey, ReadOnlySpan<byte> receiveKey,
                         int maxPacketBytes)
    {
        // With one key for both directions, both sides' first packet on a lane would reuse the
        // same nonce, and a reflected packet would open.
        if (sendKey.SequenceEqual(receiveKey)) throw new ArgumentException("The send and receive keys must differ.", nameof(receiveKey));
        _sendKey = AeadKey.Create(algorithm, sendKey);
        // If the second key cannot be built, the first is disposed before rethrowing.
        try { _receiveKey = AeadKey.Create(algorithm, receiveKey); }
        catch { _sendKey.Dispose(); throw; }
        _maxPacketBytes = maxPacketBytes;
    }

    public byte[] Seal(Lane lane, ReadOnlySpan<byte> payload)
    {
        byte[] packet = new byte[payload.Length + Overhead];
        Seal(lane, payload, packet);
        return packet;
    }

    /// <summary>Versiegelt <paramref name="payload"/> direkt in <paramref name="packet"/> und
    /// liefert dessen Länge, ohne einen eigenen Puffer anzulegen.</summary>
    public int Seal(Lane lane, ReadOnlySpan<byte> payload, Span<byte> packet)
    {
        if (packet.Length < payload.Length + Overhead)
            throw new ArgumentException("The packet buffer is too small.", nameof(packet));
        ulong next = _sent[(byte)lane];
        // The counter is raised before use, so the first packet on a lane carries 1, as
        // ReplayWindow requires; ulong.MaxValue is the last usable sequence.
        if (next == ulong.MaxValue) throw new InvalidOperationException("The send sequence is exhausted; a sequence is never reused.");
        _sent[(byte)lane] = next + 1;

        // Only the needed prefix of a larger buffer is written, and its length is returned.
        packet = packet[..(payload.Length + Overhead)];
        packet[0] = (byte)lane;
        BinaryPrimitives.WriteUInt64LittleEndian(packet[1..9], next + 1);
        Span<byte> nonceBytes = stackalloc byte[Aead.NonceSize];
        FillNonce(nonceBytes, packet);
        _sendKey.Seal(nonceBytes, payload,
                      packet.Slice(HeaderSize, payload.Length),
                      packet.Slice(HeaderSize + payload.Length, Aead.TagSize), packet[..HeaderSize]);
        return packet.Length;
    }

    public OpenResult TryOpen(ReadOnlySpan<byte> packet, out Lane lane, out byte[] payload)
    {
        lane = Lane.Reliable;
        payload = [];
        // A lane byte of 3 or more is refused before decryption, so it can never index the
        // per-lane arrays.
        if (packet.Length < Overhead || packet.Length > _maxPacketBytes || packet[0] >= Lanes)
            return OpenResult.Malformed;
        lane = (Lane)packet[0];
        int bodyLength = packet.Length - Overhead;
        Span<byte> nonce = stackalloc byte[Aead.NonceSize];
        FillNonce(nonce, packet);
        byte[] plain = new byte[bodyLength];
        if (!_receiveKey.TryOpen(nonce, packet.Slice(HeaderSize, bodyLength),
                                 packet.Slice(HeaderSize + bodyLength, Aead.TagSize), plain, packet[..HeaderSize]))
            return OpenResult.Forged;
        ulong sequence = BinaryPrimitives.ReadUInt64LittleEndian(packet[1..9]);
        // Replay is checked after the tag, so forged packets cannot move the window, while a
        // duplicate that decrypts is still refused.
        if (!_windows[(byte)lane].Accept(sequence)) return OpenResult.Replayed;
        payload = plain;
        return OpenResult.Ok;
    }

    public void Dispose()
    {
        _sendKey.Dispose();
        _receiveKey.Dispose();
    }

    /// <summary>
    /// Nonce ist das Lane-Byte, drei Nullbytes und die Sequenz.
    /// </summary>
    static void FillNonce(Span<byte> nonce, ReadOnlySpan<byte> header)
    {
        // Bytes 1 to 3 stay zero; the sequence bytes are copied in the order they appear in the
        // header.
        nonce.Clear();
        nonce[0] = header[0];
        header.Slice(1, 8).CopyTo(nonce[4..]);
    }
}
