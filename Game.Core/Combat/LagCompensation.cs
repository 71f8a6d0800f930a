/*
 * Decides how far back the server may rewind a hit check. A claimed render tick that is not finite
 * or lies past the server tick is forged. Otherwise the gap back to it is accepted when it fits
 * under a ceiling, and cut to the ceiling when it does not.
 */
using Game.Core.Simulation;

namespace Game.Core.Combat;

/// <summary>
/// Server-side lag compensation: decides how far a hit attempt may be rewound,
/// from the render tick the client claims and its measured round trip.
/// </summary>
public static class LagCompensation
{
    public const double MaxRoundTripMs = 250d;

    /// <summary>Fixed timing slack, in ticks, added to the round trip's share of the rewind.</summary>
    public const double TimingTicks = 2d;

    /// <summary>Flat cap on the rewind, in ticks.</summary>
    public const double MaxRewindTicks = 12.5;

    /// <summary>Further slack, in ticks, on top of the round trip and timing terms.</summary>
    public const double SlackTicks = 3d;

    /// <summary>
    /// Gate for one hit attempt's claimed render tick. A claim that is not a finite
    /// number or lies ahead of the server's tick is forged. A claim older than the
    /// allowed window rewinds only as far as the window reaches. Without a usable
    /// round trip the window is the flat <see cref="MaxRewindTicks"/> cap.
    /// </summary>
    public static RewindVerdict Resolve(uint serverTick, double claimedRenderTick, double? roundTripMs, out double rewindTicks)
    {
        rewindTicks = 0d;
        if (!double.IsFinite(claimedRenderTick) || claimedRenderTick > serverTick)
            return RewindVerdict.Forged;

        // A claim equal to the server tick gives 0 and is accepted, while a negative claim gives a
        // gap wider than the server tick and ends up clamped.
        var wanted = serverTick - claimedRenderTick;
        var ceiling = MaxRewindTicks;
        if (roundTripMs is double rtt && double.IsFinite(rtt) && rtt >= 0d)
        {
            // The round trip lowers the ceiling only for short trips: 100 ms gives 3 + 3 + 2 + 3 =
            // 11 ticks, while 150 ms or more reaches 12.5 and the flat cap holds.
            ceiling = Math.Min(ceiling,
                rtt / 1000d * FixedTick.Rate + 3d + TimingTicks + SlackTicks);
        }

        if (wanted > ceiling)
        {
            rewindTicks = ceiling;
            return RewindVerdict.Clamped;
        }

        rewindTicks = wanted;
        return RewindVerdict.Accepted;
    }
}
