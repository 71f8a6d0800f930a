/*
 * Decodes a crowd snapshot by cutting a buffer into fixed 13-byte figures, reading each field
 * little-endian and dividing it back by its step size into a simulation entity state. The step
 * constants are the only scaling applied, so changing one changes what every received byte means.
 */
using Game.Core.Physics;
using System.Buffers.Binary;

namespace Game.Core.Protocol;

/// <summary>
/// How a crowd's version of the world is written for the wire and read back.
/// </summary>
/// <remarks>
/// A crowd is many wandering figures, so the state it is drawn from cannot
/// travel at the full precision a fighting creature is given; this says
/// exactly what is kept of each of its figures: its id in 24 bits, its
/// position in 16-bit steps of a 128th, its velocity in signed steps of an
/// eighth, and its heading in seven bits beside the wandering flag. These
/// live in the protocol rather than the simulation because changing either
/// would only make an old client misdraw the crowd; the simulation keeps the
/// exact values.
/// </remarks>
public static class CrowdPacking
{
    /// <summary>
    /// How many bytes a figure takes: a 24-bit id, three 16-bit position axes,
    /// three signed velocity bytes, and a last byte whose low bit is the
    /// wandering flag and whose upper seven bits are the heading.
    /// </summary>
    public const int EntityBytes = 13;

    /// <summary>The most figures one unreliable snapshot carries.</summary>
    /// <remarks>
    /// At <see cref="EntityBytes"/> bytes each this is 936 bytes a snapshot,
    /// well inside what a datagram takes.
    /// </remarks>
    public const int MaxEntities = 72;
    /// <summary>
    /// Positions are an int16 over 128, spanning -256 to just under 256 in steps of 1/128; bytes
    /// 0x80 0x00 read 128 and give 1.0.
    /// </summary>
    private const float PositionSteps = 128f;
    /// <summary>
    /// Velocities are a signed byte over 8, spanning -16 to 15.875.
    /// </summary>
    private const float VelocitySteps = 8f;
    private const int YawSteps = 128;

    /// <summary>The highest unique id the 24 bits can carry.</summary>
    public const int MaxId = 0xFFFFFF;

    /// <summary>Reads a crowd packed into <see cref="EntityBytes"/>-byte parts back into figures.</summary>
    /// <remarks>
    /// One snapshot carries a whole crowd, so the figures are read in place
    /// rather than through one small allocation each per snapshot; positions
    /// and velocities are scaled straight here, in the vector library the
    /// simulation works in. The length is the caller's to keep whole; a
    /// trailing fragment is rejected as malformed.
    /// </remarks>
    public static EntityState[] Unpack(ReadOnlySpan<byte> bytes)
    {
        // A 26-byte buffer gives two figures; 27 bytes throws before anything is read.
        if (bytes.Length % EntityBytes != 0)
            throw new ArgumentException("The bytes are no whole number of entities.", nameof(bytes));
        var figures = new EntityState[bytes.Length / EntityBytes];
        for (var i = 0; i < figures.Length; i++)
        {
            var part = bytes.Slice(i * EntityBytes, EntityBytes);
            var position = new System.Numerics.Vector3();
            var velocity = new System.Numerics.Vector3();
            for (var axis = 0; axis < 3; axis++)
            {
                // Position axes sit at byte offsets 3, 5 and 7, after the 3-byte id, and the
                // velocity bytes follow at 9, 10 and 11.
                position[axis] = BinaryPrimitives.ReadInt16LittleEndian(part.Slice(3 + 2 * axis)) / PositionSteps;
                velocity[axis] = (sbyte) part[9 + axis] / VelocitySteps;
            }
            var flags = part[12];
            // The upper seven bits give 0 to 127 steps of 2π/128, so 0 to just under 2π.
            var heading = (flags >> 1) * 2 * MathF.PI / YawSteps;
            // The id is the low 16 bits with byte 2 shifted above them, so bytes 01 00 02 give
            // 0x020001. Headings above π wrap to negative: step 96 gives 1.5π and becomes -0.5π,
            // while step 64 stays π, so the range is (-π, π].
            figures[i] = new EntityState(
                BinaryPrimitives.ReadUInt16LittleEndian(part) | (part[2] << 16),
                new CharacterState(position, velocity, (flags & 1) != 0,
                    heading > MathF.PI ? heading - 2 * MathF.PI : heading, 0, 0, 0));
        }
        return figures;
    }
}
