/*
 * Tracks which packet sequences one lane has accepted, using the highest one seen plus a 64-bit
 * mask of those just below it. Each sequence is accepted at most once, and anything 64 or more
 * behind is refused.
 */
namespace Game.Core.Security;

/// <summary>
/// Schiebefenster gegen wiederholte Pakete: eine Sequenz, die schon
/// angenommen wurde, wird kein zweites Mal angenommen.
/// <para>
/// Der <see cref="SecureChannel"/> hält je Lane ein eigenes Fenster.
/// </para>
/// </summary>
public sealed class ReplayWindow
{
    public const int Size = 64;

    /// <summary>Bitmaske der angenommenen Sequenzen; Bit n steht für
    /// <see cref="Highest"/> - n.</summary>
    ulong _seen;

    public ulong Highest { get; private set; }

    public bool Accept(ulong sequence)
    {
        // Zero is never accepted; Highest starts at 0 and SecureChannel numbers packets from 1.
        if (sequence == 0) return false;
        if (sequence > Highest)
        {
            ulong shift = sequence - Highest;
            // Jumping 64 or more ahead clears the history; with Highest 10, sequence 12 shifts the
            // mask by 2 and sets bit 0.
            _seen = shift >= Size ? 1UL : (_seen << (int)shift) | 1UL;
            Highest = sequence;
            return true;
        }
        ulong behind = Highest - sequence;
        // Too old to track: with Highest 100, sequence 36 is 64 behind and is refused.
        if (behind >= Size) return false;
        ulong bit = 1UL << (int)behind;
        if ((_seen & bit) != 0) return false;
        _seen |= bit;
        return true;
    }
}
