/*
 * Chooses and wraps an authenticated cipher for connection traffic. Aead picks the algorithm the
 * runtime supports, and AeadKey holds one keyed cipher instance of that algorithm, created through
 * Create, which seals and opens messages. Exactly one inner instance is set, so Seal and TryOpen
 * branch on which it is. The key owns that instance and must be disposed.
 */
using System;
using System.Security.Cryptography;

namespace Game.Core.Security;

/// <summary>
/// The algorithms a connection may be sealed with: 32-byte keys, 12-byte nonces,
/// 16-byte tags. ChaCha20-Poly1305 is preferred where the runtime has it,
/// AES-GCM otherwise.
/// </summary>
public static class Aead
{
    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;

    /// <summary>The algorithm this platform provides: ChaCha20-Poly1305 where the
    /// runtime has it, AES-GCM otherwise.</summary>
    public static AeadAlgorithm Preferred
    {
        get
        {
            // ChaCha20-Poly1305 is checked first, so AES-GCM is returned only without it; with
            // neither, reading Preferred throws.
            if (ChaCha20Poly1305.IsSupported)
            {
                return AeadAlgorithm.ChaCha20Poly1305;
            }

            if (AesGcm.IsSupported)
            {
                return AeadAlgorithm.AesGcm;
            }

            throw new PlatformNotSupportedException("Neither ChaCha20-Poly1305 nor AES-GCM is available on this platform.");
        }
    }

    /// <summary>Whether <paramref name="algorithm"/> can be instantiated on this platform.</summary>
    public static bool IsSupported(AeadAlgorithm algorithm) => algorithm switch
    {
        AeadAlgorithm.ChaCha20Poly1305 => ChaCha20Poly1305.IsSupported,
        AeadAlgorithm.AesGcm => AesGcm.IsSupported,
        _ => false,
    };
}

/// <summary>
/// A keyed AEAD with an explicit algorithm.
/// </summary>
public sealed class AeadKey : IDisposable
{
    private readonly ChaCha20Poly1305? _chaCha;
    private readonly AesGcm? _aes;

    private AeadKey(AeadAlgorithm algorithm, ChaCha20Poly1305? chaCha, AesGcm? aes)
    {
        Algorithm = algorithm;
        _chaCha = chaCha;
        _aes = aes;
    }

    public AeadAlgorithm Algorithm { get; }

    public static AeadKey Create(AeadAlgorithm algorithm, ReadOnlySpan<byte> key)
    {
        // Both checks run before any cipher exists. IsSupported rejects unknown enum values, so
        // only the two known algorithms reach the choice below.
        if (key.Length != Aead.KeySize)
        {
            throw new ArgumentException($"An AEAD key has {Aead.KeySize} bytes.", nameof(key));
        }

        if (!Aead.IsSupported(algorithm))
        {
            throw new PlatformNotSupportedException($"{algorithm} is not supported on this platform.");
        }

        // AES-GCM is given the 16-byte tag size explicitly, matching ChaCha20-Poly1305's fixed
        // tag.
        return algorithm == AeadAlgorithm.ChaCha20Poly1305
            ? new AeadKey(algorithm, new ChaCha20Poly1305(key), null)
            : new AeadKey(algorithm, null, new AesGcm(key, Aead.TagSize));
    }

    /// <summary>
    /// The ciphertext must match the plaintext's length and the tag must be 16 bytes. A nonce must
    /// not repeat under one key.
    /// </summary>
    public void Seal(
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> plaintext,
        Span<byte> ciphertext,
        Span<byte> tag,
        ReadOnlySpan<byte> associatedData)
    {
        if (_chaCha is not null)
        {
            _chaCha.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        }
        else
        {
            _aes!.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        }
    }

    public bool TryOpen(
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> tag,
        Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData)
    {
        // Only a tag mismatch becomes false, after wiping the plaintext span; wrong span sizes and
        // other errors still throw.
        try
        {
            if (_chaCha is not null)
            {
                _chaCha.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            }
            else
            {
                _aes!.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            }

            return true;
        }
        catch (AuthenticationTagMismatchException)
        {
            plaintext.Clear();
            return false;
        }
    }

    /// <summary>
    /// Disposes whichever inner cipher was created; the other is null.
    /// </summary>
    public void Dispose()
    {
        _chaCha?.Dispose();
        _aes?.Dispose();
    }
}
