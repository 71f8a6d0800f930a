/*
 * Codes for tokens and packets: the AEAD cipher a token claims, why a token was turned away, the
 * result of opening a packet, and the transport lane. Failures come back as values, with Ok or
 * None at 0 as the default.
 */
namespace Game.Core.Security;

/// <summary>The AEAD algorithms a token may claim, numbered to travel as one byte.</summary>
public enum AeadAlgorithm : byte
{
    /// <summary>
    /// Numbers start at 1, so a zero byte names no algorithm.
    /// </summary>
    ChaCha20Poly1305 = 1,
    AesGcm = 2,
}

/// <summary>Why a token was turned away. The values travel, so it is append-only.</summary>
public enum TokenRejection
{
    None = 0,
    /// <summary>
    /// After None, values follow declaration order, from Malformed at 1 to Reused at 7, so a new
    /// reason goes after Reused.
    /// </summary>
    Malformed,
    UnsupportedCipher,

    /// <summary>The tag did not check, or the key that made it was retired.</summary>
    Forged,

    /// <summary>Past its expiry.</summary>
    Expired,

    WrongServer,

    /// <summary>A claim that is missing or out of shape.</summary>
    InvalidClaims,

    /// <summary>Signed and in date, but already used.</summary>
    Reused,
}

/// <summary>The outcome of opening a packet, so a failure is a value rather than an exception.</summary>
public enum OpenResult
{
    Ok,
    Malformed,
    Forged,
    Replayed,
}

/// <summary>The transport lane a packet rides in.</summary>
public enum Lane : byte
{
    /// <summary>Ordered retransmitted delivery: things that must arrive, in order, exactly once.</summary>
    Reliable,

    /// <summary>Latest-wins: a stream that supersedes its own instances.</summary>
    Unreliable,

    /// <summary>The preemptive lane that lets urgent messages overtake the rest.</summary>
    Urgent,
}
