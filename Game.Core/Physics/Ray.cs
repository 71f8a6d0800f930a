/*
 * Stores a ray's origin as given. Its direction is rescaled to unit length by the field
 * initializer, and the Direction property returns that in place of the raw argument.
 */
namespace Game.Core.Physics;

using System.Numerics;

/// <summary>
/// A half-line through space. Direction is normalised on construction, so
/// distances along it come back in metres with no rescaling; a zero direction
/// surfaces as NaN instead of silently degenerating.
/// </summary>
public readonly record struct Ray(
    Vector3 Origin,
    Vector3 Direction)
{
    public Vector3 Direction => _direction;

    private readonly Vector3 _direction = Vector3.Normalize(Direction);
}
