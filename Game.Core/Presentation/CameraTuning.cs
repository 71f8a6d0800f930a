/*
 * Holds the camera's feel numbers as an immutable record whose init-only properties carry their
 * defaults. Default is a single shared instance, and Current begins as that same instance and can
 * be replaced by any other tuning.
 */
namespace Game.Core.Presentation;

/// <summary>the feel numbers the fixed orbit camera glides on. follow eases toward where the
/// target stands; the vertical eases only in the air and gives ground back quickly, so climbing
/// never pans the horizon; the boom eases out and returns fast; look-down pulls the boom in.
/// shake scales the decaying impulse add-on (0 turns it off); the fov kicks sit above the
/// camera's base.</summary>
public sealed record CameraTuning
{
    /// <summary>how long the horizontal glide takes to close half the gap.</summary>
    public float FollowHalfLife { get; init; } = 0.12f;

    /// <summary>the vertical glide while airborne.</summary>
    public float AirHalfLife { get; init; } = 0.18f;

    /// <summary>how long the boom takes to return from a manual zoom.</summary>
    public float BoomOutSeconds { get; init; } = 0.30f;

    /// <summary>the boom's share of its length at full look-down.</summary>
    public float LookDownCloser { get; init; } = 0.15f;

    /// <summary>impulse length scale; 0 disables shake.</summary>
    public float ShakeScale { get; init; } = 1f;

    /// <summary>the fov the lens opens to under a sprint, degrees above the base.</summary>
    public float SprintFovDegrees { get; init; } = 6f;

    /// <summary>the fov kick a dodge rides, degrees, decaying over the dodge.</summary>
    public float DodgeFovDegrees { get; init; } = 10f;

    /// <summary>the camera sags this far (metres) on truly hard landings, easing back.</summary>
    public float LandingDipMetres { get; init; } = 0.2f;

    /// <summary>
    /// Current is one static value shared by every reader, so assigning it changes the tuning
    /// everywhere at once. Because the properties are init-only, a tuned copy made with a `with`
    /// expression leaves Default unchanged.
    /// </summary>
    public static CameraTuning Default { get; } = new();

    /// <summary>the tuning in use; starts as the default.</summary>
    public static CameraTuning Current { get; set; } = Default;
}
