/*
 * Keeps the timeline of one strike on one body and turns a clock reading into a flash stage, a
 * pose time and a transform. Hit records the moment, the flattened direction away and whether the
 * strike is heavy. It then starts a hold through Freeze and sets the lean and push to begin when
 * the hold ends. Every query takes the current time and only reads the stored moments.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Protocol;

namespace Game.Core.Presentation;

/// <summary>How a hit reads on the body that takes it: the white of the moment, the red that lingers, and a short lean away.</summary>
public sealed class HitReaction
{
    /// <summary>How long the body flashes white.</summary>
    public const double WhiteSeconds = 0.05;

    /// <summary>How long the flash lasts, white and then red.</summary>
    public const double FlashSeconds = 0.15;

    /// <summary>A strike leans its target three tenths of a radian away.</summary>
    public const float LeanRadians = 0.3f;

    /// <summary>A heavy strike pushes its target three tenths of a metre away from the striker.</summary>
    public const float KnockbackMetres = 0.3f;

    /// <summary>A frozen target shakes four hundredths of a metre along the direction away.</summary>
    public const float ShakeMetres = 0.04f;

    /// <summary>The time after the reaction starts at which the lean is largest.</summary>
    public const float LeanPeak = 0.025f;

    /// <summary>The time after the reaction starts at which the push is largest.</summary>
    public const float KnockbackPeak = 0.05f;

    /// <summary>How long the lean and the push last once the reaction starts.</summary>
    private const float ReactionSeconds = 0.5f;

    /// <summary>How high a toss throws the body.</summary>
    public const float TossMetres = 0.8f;

    /// <summary>How long the toss up and back down takes.</summary>
    public const float TossSeconds = 0.55f;

    /// <summary>
    /// Starting at negative infinity keeps Flash at None and the reaction window closed before the
    /// first hit.
    /// </summary>
    private double _hitAt = double.NegativeInfinity;
    private double _frozenAt;
    private double _reactAt = double.NegativeInfinity;
    private double _frozenUntil = double.NegativeInfinity;
    /// <summary>
    /// Until Toss is called, the toss progress is infinite, so no toss shows.
    /// </summary>
    private double _tossAt = double.NegativeInfinity;
    private Vector3 _away;
    private bool _heavy;

    /// <summary>Marks a strike landing on this body: how long it is held in place, which way it is turned,
    /// and whether it lands heavily enough to be shoved back. The reaction starts once the hold ends.</summary>
    /// <param name="heavy">Whether the strike is heavy enough to push the body back.</param>
    public void Hit(double now, Vector3 away, bool heavy, double freezeSeconds)
    {
        _hitAt = now;
        // Zeroing the vertical part keeps the lean and the push horizontal.
        away.Y = 0;
        // A direction too short to normalize becomes zero, which Transform reads as no lean, shake
        // or push.
        _away = away.LengthSquared() > 1e-8f ? Vector3.Normalize(away) : Vector3.Zero;
        _heavy = heavy;
        Freeze(now, freezeSeconds);
        // The reaction starts when the hold ends, or now if no hold was set; a later Freeze does
        // not move this start.
        _reactAt = Math.Max(now, _frozenUntil);
    }

    /// <summary>Holds the body in place a while, without marking a fresh hit against it.
    /// A hold already on is only ever lengthened and keeps the moment it started.</summary>
    public void Freeze(double now, double seconds)
    {
        if (seconds <= 0)
        {
            return;
        }

        // Only a fresh hold records its start, so PoseTime keeps showing the first frozen moment
        // while overlapping holds push the end later.
        if (!Frozen(now))
        {
            _frozenAt = now;
        }

        _frozenUntil = Math.Max(_frozenUntil, now + seconds);
    }

    /// <summary>Lets go of the body at once.</summary>
    public void Thaw(double now)
    {
        // Taking the minimum means Thaw never extends a hold that had already ended.
        _frozenUntil = Math.Min(_frozenUntil, now);
    }

    /// <summary>Throws the body up and back down, starting now.</summary>
    public void Toss(double now)
    {
        _tossAt = now;
    }

    /// <summary>Whether the body is held in place at this moment.</summary>
    public bool Frozen(double now)
    {
        return now < _frozenUntil;
    }

    /// <summary>The point in the channel its pose should be drawn at: live until the hit lands, the moment of it after,
    /// so both sides hold still together before they move on.</summary>
    public double PoseTime(double now)
    {
        return Frozen(now) ? _frozenAt : now;
    }

    /// <summary>The flash over the body now: white at the moment of the hit, red after it, none once it has faded.</summary>
    public FlashStage Flash(double now)
    {
        return now - _hitAt < WhiteSeconds ? FlashStage.White : now - _hitAt < FlashSeconds ? FlashStage.Red : FlashStage.None;
    }

    /// <summary>The body's transform now: a lean about its feet away from the hit, a shake while frozen, a push back
    /// after a heavy hit, and any toss on top of those.</summary>
    public Matrix4x4 Transform(Vector3 feet, double now)
    {
        // The toss height is 4t(1 − t) times TossMetres for t between 0 and 1. At t = 0.5, about
        // 0.275 s in, the body is 0.8 m up, and the height is zero at both ends.
        var t = (float)(now - _tossAt) / TossSeconds;
        var toss = t is > 0 and < 1 ? Matrix4x4.CreateTranslation(0, TossMetres * 4 * t * (1 - t), 0) : Matrix4x4.Identity;
        // With no usable direction, or once the reaction window has passed, only the toss is left.
        if (_away == Vector3.Zero || now >= _reactAt + ReactionSeconds)
        {
            return toss;
        }

        // While held, the body shakes along the away direction at 190 radians per second of time
        // since the hit, up to ShakeMetres either way.
        var shake = Frozen(now) ? ShakeMetres * MathF.Sin((float)(now - _hitAt) * 190) : 0;
        var elapsed = (float)(now - _reactAt);
        var lean = LeanRadians * HitFeel.Impulse(elapsed, LeanPeak);
        // Before the hold ends, elapsed is negative and Impulse returns zero, so only the shake
        // shows.
        var push = _heavy ? KnockbackMetres * HitFeel.Impulse(elapsed, KnockbackPeak) : 0;
        // Away is horizontal and not zero here, so its cross product with up is a horizontal axis
        // at right angles to it, which tips the body away.
        var axis = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, _away));
        // With System.Numerics row vectors the order runs left to right: move the feet to the
        // origin, rotate, move back with the push and shake added, then apply the toss.
        return Matrix4x4.CreateTranslation(-feet)
            * Matrix4x4.CreateFromAxisAngle(axis, lean)
            * Matrix4x4.CreateTranslation(feet + (_away * (push + shake)))
            * toss;
    }
}
