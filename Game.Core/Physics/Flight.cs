/*
 * Records each jump from a stream of character states. The first airborne state opens a flight at
 * the last grounded position, and later airborne states raise the peak and add time. The next
 * grounded state closes the flight into Last.
 */
namespace Game.Core.Physics;

using System.Numerics;

public readonly record struct Flight(
    float Rise,
    float Distance,
    float Drop,
    float AirSeconds);

/// <summary>
/// Measures jumps off a grounded state sequence. A jump starts at
/// the last grounded position, rises to its highest point, then falls until
/// grounded again. Pure: feed it every state in order; it needs no tick or
/// network clock.
/// </summary>
public sealed class JumpMeter
{
    private Vector3? _ground;
    private Vector3 _takeoff;
    private float _peak, _air;
    private bool _airborne;

    /// <summary>The most recently completed jump.</summary>
    public Flight? Last { get; private set; }

    public void Add(in CharacterState state, float deltaSeconds)
    {
        if (!state.Grounded)
        {
            if (!_airborne)
            {
                // Before any grounded state has been seen, the first airborne position serves as
                // take-off.
                var (takeoff, peak) = (_ground ?? state.Position, (_ground ?? state.Position).Y);

                _airborne = true;
                _takeoff = takeoff;
                _peak = peak;
                _air = 0;
            }

            _peak = MathF.Max(_peak, state.Position.Y);
            _air += deltaSeconds;
            return;
        }

        if (_airborne)
        {
            _airborne = false;
            var offset = state.Position - _takeoff;
            // Example: take-off y 1, peak 2.2 and landing 0.5 give Rise 1.2 and Drop 0.5; landing
            // higher than take-off gives Drop 0. The landing state's delta counts toward air time.
            Last = new(
                _peak - _takeoff.Y,
                new Vector2(offset.X, offset.Z).Length(),
                MathF.Max(0, _takeoff.Y - state.Position.Y),
                _air + deltaSeconds);
        }

        _ground = state.Position;
    }
}
