/*
 * Keeps up to 500 particles in one array and steps them each frame. Burst creates particles
 * through Spawn; Update ages, moves, lands and removes them; Carry, called on its own, shifts
 * those riding a character. Rider is read when a particle spawns, so it must be set before a burst
 * for that burst to ride. When the pool is full, a new particle overwrites the one with the least
 * life left.
 */
using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>
/// A fixed-size pool of particles: each bursts out, falls under gravity,
/// bounces on its floor and shrinks away at the end of its life.
/// </summary>
/// <remarks>
/// A particle can ride a character: <see cref="Carry"/> moves it, and its
/// floor, along with that character's feet.
/// </remarks>
public sealed class Particles
{
    /// <summary>The most particles alive at once.</summary>
    public const int Capacity = 500;

    /// <summary>Gravity, in world units a second squared.</summary>
    public const float Gravity = 20f;

    /// <summary>How long a particle shrinks away at its end.</summary>
    public const float ShrinkSeconds = 0.25f;

    /// <summary>Restitution.</summary>
    private const float Bounce = 0.3f;

    /// <summary>Ground friction, applied per impact.</summary>
    private const float Friction = 0.6f;

    /// <summary>The speed under which a grounded particle stops bouncing.</summary>
    private const float RestSpeed = 1.5f;

    /// <summary>
    /// Only the first _count slots are live, and their order is not kept, because removal swaps the
    /// last one in.
    /// </summary>
    private readonly Particle[] _items;
    private readonly Random _random;
    private int _count;

    /// <summary>
    /// A fixed seed makes the same calls produce the same bursts.
    /// </summary>
    public Particles(int seed = 1)
    {
        _items = new Particle[Capacity];
        _random = new Random(seed);
    }

    public int Count => _count;

    /// <summary>
    /// The character newly spawned particles ride, and where its feet were.
    /// </summary>
    public (int Id, Vector3 At)? Rider { get; set; }

    /// <summary>
    /// Moves every airborne particle that rides a character by how far that
    /// character's feet moved since the last call.
    /// </summary>
    /// <remarks>
    /// A rider whose feet no longer resolve leaves the particle where it is.
    /// </remarks>
    public void Carry(Func<int, Vector3?> feetOf)
    {
        for (int i = 0; i < _count; i++)
        {
            ref Particle p = ref _items[i];
            // Resting particles, particles with no rider and particles whose rider's feet resolve
            // to null are all left alone.
            if (!p.Resting && p.Rider is { } rider && feetOf(rider.Id) is { } next)
            {
                // The particle moves by how far the feet moved since the stored position, then the
                // stored position is updated so the next call applies only the new change.
                p.Position += next - rider.At;
                p.Floor += next.Y - rider.At.Y;
                p.Rider = (rider.Id, next);
            }
        }
    }

    /// <summary>
    /// Every live particle.
    /// </summary>
    public ReadOnlySpan<Particle> Items => _items.AsSpan(0, _count);

    /// <summary>
    /// A particle's current scale: its own, shrinking away over the last
    /// <see cref="ShrinkSeconds"/>.
    /// </summary>
    public static float DrawnSize(in Particle p) =>
        p.Size * float.Clamp((p.Life - p.Age) / ShrinkSeconds, 0f, 1f);

    public void Spawn(in Particle particle)
    {
        // Below capacity, the new particle is appended at the end of the live range.
        int index = _count;
        if (_count < Capacity)
        {
            _count++;
        }
        else
        {
            // Full: reuse the one closest to its end (about to expire
            // anyway), so a bursting effect never stops dead.
            index = 0;
            for (int i = 1; i < _count; i++)
            {
                if (_items[i].Life - _items[i].Age < _items[index].Life - _items[index].Age)
                {
                    index = i;
                }
            }
        }

        _items[index] = particle;
        // Any Rider on the passed particle is replaced by the pool's current Rider.
        _items[index].Rider = Rider;
    }

    /// <summary>
    /// A burst from one spawn point: <paramref name="count"/> particles fanned
    /// around <paramref name="direction"/>, each its own speed and its own
    /// life and size between three quarters and a quarter again of the
    /// nominal, its colour drawn from <paramref name="colours"/>.
    /// </summary>
    public void Burst(
        Vector3 at, float floor, Vector3 direction,
        int count, float speed, float spread, float life, float size,
        ReadOnlySpan<byte> colours, float weight)
    {
        // No colours means nothing spawns; a count of zero or less also spawns nothing.
        if (colours.IsEmpty)
        {
            return;
        }

        for (int i = 0; i < count; i++)
        {
            Vector3 jitter = direction + RandomUnit() * spread;
            // A jittered direction that cancels to almost nothing is left unnormalized, which
            // gives a near-still particle instead of a division by zero.
            if (jitter.LengthSquared() > 1e-8f)
            {
                jitter = Vector3.Normalize(jitter);
            }

            Particle p = default;
            p.Position = at;
            // Each speed is drawn between 0.6 and 1 times the nominal speed.
            p.Velocity = jitter * speed * Next(Friction, 1f);
            p.Life = life * Next(0.75f, 1.25f);
            p.Size = size * Next(0.75f, 1.25f);
            p.Weight = weight;
            p.Floor = floor;
            p.Colour = colours[_random.Next(colours.Length)];
            Spawn(in p);
        }
    }

    public void Update(float deltaSeconds)
    {
        // Runs backward so that the last particle, swapped into a removed one's slot, has already
        // been stepped this frame and is not stepped twice.
        for (int i = _count - 1; i >= 0; i--)
        {
            ref Particle p = ref _items[i];
            p.Age += deltaSeconds;
            if (p.Age >= p.Life)
            {
                _items[i] = _items[--_count];
                continue;
            }

            // A resting particle stays where it is.
            if (p.Resting)
            {
                continue;
            }

            // A light particle falls lighter and is dragged in the air;
            // a heavy one the reverse of both.
            p.Velocity.Y -= Gravity * p.Weight * deltaSeconds;
            // With deltaSeconds 0.016, a light particle's velocity is divided by 1.064 and a heavy
            // one's by 1.008.
            p.Velocity /= 1f + deltaSeconds * (p.Weight < 1f ? 4f : 0.5f);
            p.Position += p.Velocity * deltaSeconds;

            // A falling particle lands with its lower edge on its floor.
            float floorTop = p.Floor + p.Size / 2;
            // Skips while the particle is above its floor line or moving up, so one rising through
            // its floor is not stopped.
            if (p.Position.Y >= floorTop || p.Velocity.Y >= 0)
            {
                continue;
            }

            p.Position.Y = floorTop;
            // Bounces only if the rebound would reach RestSpeed: falling at 4 rebounds at 1.2 and
            // rests, while falling at 10 rebounds at 3 with its horizontal speed cut to 60%.
            if (-p.Velocity.Y * Bounce < RestSpeed)
            {
                p.Resting = true;
                p.Velocity = Vector3.Zero;
            }
            else
            {
                p.Velocity = new Vector3(
                    p.Velocity.X * Friction, -p.Velocity.Y * Bounce, p.Velocity.Z * Friction);
            }
        }
    }

    /// <summary>
    /// Removes every live particle.
    /// </summary>
    public void Clear() => _count = 0;

    /// <summary>
    /// A uniform draw over the range.
    /// </summary>
    private float Next(float min, float max) => min + (float)_random.NextDouble() * (max - min);

    /// <summary>
    /// A uniform draw from the unit sphere: its axis's height uniform, its
    /// angle uniform.
    /// </summary>
    private Vector3 RandomUnit()
    {
        float y = Next(-1f, 1f);
        float angle = Next(0f, MathF.Tau);
        // Equal height bands cover equal area on a sphere, so a uniform height with a uniform
        // angle is uniform over the surface; the ring radius keeps the vector's length at 1.
        float ring = MathF.Sqrt(1 - y * y);
        return new Vector3(ring * MathF.Cos(angle), y, ring * MathF.Sin(angle));
    }
}
