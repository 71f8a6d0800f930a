/*
 * Converts each frame's elapsed time into a count of fixed steps to run and keeps the remainder
 * for the next call, exposing that remainder as a fraction of a step for render blending. Call
 * Advance once per frame, run the steps it returns, then read Alpha.
 */
namespace Game.Core.Simulation;

/// <summary>
/// Turns variable frame time into whole fixed-length steps and reports how far the renderer sits
/// between two of them. Time short of a whole step is carried over to the next frame; steps beyond
/// the per-frame cap are dropped.
/// </summary>
public sealed class FixedStepAccumulator
{
    private readonly double _step;
    private readonly int _maxSteps;
    /// <summary>
    /// Time not yet spent on a step, kept in [0, step) after every Advance.
    /// </summary>
    private double _leftover;

    public FixedStepAccumulator(double stepSeconds, int maxStepsPerFrame = 5)
    {
        if (!double.IsFinite(stepSeconds) || stepSeconds <= 0)
            throw new System.ArgumentOutOfRangeException(nameof(stepSeconds), stepSeconds,
                                                         "The step must be positive and finite.");
        _step = stepSeconds;

        if (maxStepsPerFrame < 1)
            throw new System.ArgumentOutOfRangeException(nameof(maxStepsPerFrame), maxStepsPerFrame,
                                                         "At least one step per frame is needed.");
        _maxSteps = maxStepsPerFrame;
    }

    /// <summary>Position between the previous step and the next one, always in <c>[0, 1)</c>.</summary>
    public float Alpha
    {
        get
        {
            var alpha = (float)(_leftover / _step);
            // If rounding makes the ratio reach one, it is reported just below one so the range
            // stays half-open.
            return alpha < 1f ? alpha : System.MathF.BitDecrement(1f);
        }
    }

    public int Advance(double elapsedSeconds)
    {
        // Non-finite, zero or negative elapsed time adds nothing, but steps already owed are still
        // counted.
        if (double.IsFinite(elapsedSeconds) && elapsedSeconds > 0)
            _leftover += elapsedSeconds;

        // With a 1/60 s step and 0.04 s held, this gives 2 steps, leaving about 0.0067 s, which is
        // an Alpha of 0.4.
        var steps = System.Math.Floor(_leftover / _step);
        _leftover -= steps * _step;

        // Floating-point rounding can leave an amount that is a hair under a whole step; it is a
        // step owed, not an alpha near one.
        if (_leftover >= _step)
        {
            steps++;
            _leftover -= _step;
        }

        // Rounding must not leave a negative remainder either.
        if (_leftover < 0) _leftover = 0;

        // Steps over the cap are lost, not carried, because their time has already been
        // subtracted: with the default cap of 5, a frame owing 10 steps runs 5.
        return steps > _maxSteps ? _maxSteps : (int)steps;
    }
}
