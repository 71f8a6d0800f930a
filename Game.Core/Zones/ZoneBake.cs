/*
 * Writes a zone and its meshes to a stream as a fixed uncompressed header followed by a
 * zlib-compressed body, and reads the header back on its own. The header carries magic, format
 * version, generator version, tier, seed, packed layout and column count. That lets ReadHeader and
 * Header.Matches decide whether a file is current before the body is touched. The body holds base
 * height, delta-coded heights, surface bytes, markers, paths, props and mesh chunks in that order,
 * and reading must follow the same order.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Game.Core.Terrain;

namespace Game.Core.Zones;

/// <summary>
/// <c>.stzone</c> - one generated zone on disk: the terrain, the surface, the markers,
/// the paths, the props and the prebaked meshes.
/// </summary>
/// <remarks>
/// Versioned by two numbers in the header: the format's own
/// (<see cref="Header.Format"/>) and the generator's
/// (<see cref="Header.GeneratorVersion"/>). <see cref="Header.Matches"/> reads only the
/// header's own fields, so it runs before the compressed body is read.
/// </remarks>
public static class ZoneBake
{
    /// <summary>
    /// What the data mean (units, spans, the block layout of the streams) - nothing that
    /// governs it (seed, version). Bumped only if that meaning changes.
    /// </summary>
    public const ushort FormatVersion = 3;

    public const string Extension = ".stzone";

    /// <summary>Marks the layout byte of a zone with a dungeon gate.</summary>
    private const int DungeonBit = 0b1000_0000;

    /// <param name="GeneratorVersion">
    /// The generator's version at the time of the bake.
    /// </param>
    public readonly record struct Header(
        ushort Format,
        int GeneratorVersion,
        ZoneTier Tier,
        int Seed,
        ZoneLayout Layout,
        int Columns)
    {
        /// <summary>
        /// Whether this header is of the current format and generator, and for
        /// <paramref name="stage"/> with <paramref name="layout"/>.
        /// </summary>
        public bool Matches(ZoneStage stage, ZoneLayout layout) =>
            Format == FormatVersion && GeneratorVersion == 23 &&
            Tier == stage.Biome && Seed == stage.Level && Layout == layout;
    }

    /// <summary>
    /// The four ASCII bytes every bake starts with; ReadHeader compares against them before
    /// anything else.
    /// </summary>
    private static readonly byte[] Magic = "STZN"u8.ToArray();

    /// <summary>
    /// The file name a stage's bake is kept under.
    /// </summary>
    public static string FileName(ZoneStage stage) =>
        $"zone-{(int)stage.Biome}-{stage.Level}{Extension}";

    public static void Write(
        Stream stream, Zone zone, ZoneMeshSet meshes,
        CompressionLevel level = CompressionLevel.Optimal)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(meshes);

        var map = zone.Map;
        // The header has its own writer, disposed at the end of this block, so it is flushed to
        // the raw stream before compression starts. leaveOpen keeps the stream open for the body.
        using (var head = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            head.Write(Magic);
            head.Write(FormatVersion);
            // The generator version is written as the int 23, and Header.Matches compares against
            // the same literal, so the two must change together.
            head.Write(23);
            head.Write((byte)zone.Tier);
            head.Write(zone.Seed);
            var layout = zone.Layout;
            // The portal count goes in the low seven bits with DungeonBit on top, so 3 portals
            // with a gate give 0b1000_0011. A count of 128 or more would spill into the gate bit.
            head.Write((byte)(layout.Portals | (layout.Dungeon ? DungeonBit : 0)));
            head.Write(map.SizeX);
        }

        // The three writers are disposed in reverse order. w flushes into the buffer, the buffer
        // flushes into zlib, and disposing zlib finishes the compressed data, all without closing
        // the caller's stream.
        using var zlib = new ZLibStream(stream, level, leaveOpen: true);
        using var buffered = new BufferedStream(zlib, 1024 * 1024);
        using var w = new BinaryWriter(buffered, Encoding.UTF8, leaveOpen: true);
        w.Write(map.BaseY);

        var columns = map.SizeX;

        // Each height as its step from the one before it; a row starts from the first
        // height of the row above.
        var baseY = map.BaseY;
        // Take BaseY 100 and a first row of 102, 105: the steps are 2 and 3. If the next row
        // starts at 101, its first step is 101 - 102 = -1, measured from the first height of the
        // row above.
        var anchorY = baseY;
        var scratch = new short[columns];
        for (var z = 0; z < columns; z++)
        {
            var rowPrevY = anchorY;
            for (var x = 0; x < columns; x++)
            {
                var y = map.GetHeight(x, z);
                // checked makes a step outside short's range throw OverflowException instead of
                // writing a wrapped value.
                scratch[x] = checked((short)(y - rowPrevY));
                rowPrevY = y;
                if (x == 0)
                {
                    anchorY = y;
                }
            }

            // Each row's steps go out as raw bytes in a single write, and scratch is reused for
            // every row.
            w.Write(MemoryMarshal.AsBytes(scratch.AsSpan()));
        }

        // Surface bytes go out with no length prefix, one per column, in the same row-major order
        // SurfaceAt uses.
        w.Write(zone.Surface);

        // Each list is written as its count followed by its records; a point is its kind byte and
        // then its position.
        w.Write(zone.Points.Count);
        foreach (var point in zone.Points)
        {
            w.Write((byte)point.Kind);
            WriteVector(w, point.Position);
        }

        w.Write(zone.Paths.Count);
        foreach (var path in zone.Paths)
        {
            // A path names its markers by index in Points, so Points must keep the order written
            // above.
            w.Write(path.From);
            w.Write(path.To);
            w.Write(path.Points.Length);
            foreach (var p in path.Points)
            {
                WriteVector(w, p);
            }
        }

        w.Write(zone.Props.Count);
        foreach (var prop in zone.Props)
        {
            w.Write(prop.Kind);
            WriteVector(w, prop.Position);
            w.Write(prop.Quarter);
        }

        // Mesh data starts with the number of texture groups and the chunks per side. Then, for
        // each chunk in each group, come a mesh count and, per mesh, X, Y, Z, a quad count and the
        // raw quad bytes.
        w.Write(meshes.Chunks.Length);
        w.Write(meshes.ChunksPerSide);
        foreach (var byTexture in meshes.Chunks)
        {
            foreach (var chunk in byTexture)
            {
                w.Write(chunk.Length);
                foreach (var mesh in chunk)
                {
                    w.Write(mesh.X);
                    w.Write(mesh.Y);
                    w.Write(mesh.Z);
                    w.Write(mesh.Quads.Length);
                    w.Write(MemoryMarshal.AsBytes(mesh.Quads.AsSpan()));
                }
            }
        }
    }

    public static Header ReadHeader(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        try
        {
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // file shorter than the magic also fails this comparison.
            if (!r.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            {
                throw new InvalidDataException("Not a zone bake (no STZN magic).");
            }

            var format = r.ReadUInt16();
            var generatorVersion = r.ReadInt32();
            var tier = (ZoneTier)r.ReadByte();
            var seed = r.ReadInt32();
            // The portal count with DungeonBit set when the zone has a dungeon gate.
            var packed = r.ReadByte();
            // This undoes the packing in Write: a byte of 131 gives 3 portals and a dungeon gate.
            var portals = packed & ~DungeonBit;
            var dungeon = (packed & DungeonBit) != 0;
            var layout = new ZoneLayout(portals, dungeon);
            var columns = r.ReadInt32();
            return new Header(format, generatorVersion, tier, seed, layout, columns);
        }
        catch (EndOfStreamException e)
        {
            // Running out of data in any header field is rethrown as InvalidDataException, so
            // callers only have to catch one exception type for a bad header.
            throw new InvalidDataException("The zone bake ends inside its header.", e);
        }
    }

    /// <summary>
    /// A well-formed count in <c>[0, <paramref name="max"/>]</c>. A count out of range is
    /// rejected where it is read, so a corrupted count does not fail somewhere else with
    /// its meaning lost.
    /// </summary>
    private static int Count(BinaryReader r, int max)
    {
        var value = r.ReadInt32();
        // With max 1000, a read of -1 or 1001 throws here, while 0 and 1000 pass.
        if (value < 0 || value > max)
        {
            throw new InvalidDataException($"A count of {value} is out of range.");
        }

        return value;
    }

    /// <summary>
    /// Fills the whole span straight from the underlying stream, throwing if the stream ends first.
    /// </summary>
    private static void ReadExactly(BinaryReader r, Span<byte> destination) =>
        r.BaseStream.ReadExactly(destination);

    private static void WriteVector(BinaryWriter w, Vector3 v)
    {
        w.Write(v.X);
        w.Write(v.Y);
        w.Write(v.Z);
    }

    /// <summary>
    /// Reads X, Y and Z in the order WriteVector writes them.
    /// </summary>
    private static Vector3 ReadVector(BinaryReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
