/*
 * Describes a placeable object's cell footprint, contact rectangle, buried depth and collision
 * boxes, and makes copies turned by quarter steps. Rotations are masked to 0–3, and odd ones swap
 * the footprint axes. Turned moves the contact corners with integer cell arithmetic in TurnPoint
 * and turns the boxes with the float matrix from Turn, both measured against this shape's current
 * footprint.
 */
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Content;

public sealed record ObjectShape(
    int FootprintX,
    int FootprintZ,
    CellRect Contact,
    float BuriedMetres,
    Aabb[] Boxes)
{
    public (int X, int Z) Footprint(int rotation) =>
        (rotation & 1) == 0 ? (FootprintX, FootprintZ) : (FootprintZ, FootprintX);

    public ObjectShape Turned(int rotation)
    {
        // Masking with 3 keeps the step in 0–3 even for negative input, so -1 becomes 3.
        rotation &= 3;
        // With no turn, the same instance comes back rather than a copy.
        if (rotation == 0) return this;
        (int x, int z) = Footprint(rotation);
        (int minX, int minZ) = TurnPoint(Contact.MinX, Contact.MinZ, rotation, FootprintX, FootprintZ);
        (int maxX, int maxZ) = TurnPoint(Contact.MaxX, Contact.MaxZ, rotation, FootprintX, FootprintZ);
        return this with
        {
            FootprintX = x,
            FootprintZ = z,
            Contact = new CellRect(Math.Min(minX, maxX), Math.Min(minZ, maxZ), Math.Max(minX, maxX), Math.Max(minZ, maxZ)),
            Boxes = TurnBoxes(Boxes, rotation),
        };
    }

    public Aabb[] TurnBoxes(Aabb[] boxes, int rotation)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        // Rotation 0 returns the caller's own array.
        if ((rotation & 3) == 0) return boxes;
        var m = Turn(rotation);
        return Array.ConvertAll(boxes, b =>
        {
            var min = Vector3.Transform(b.Min, m);
            var max = Vector3.Transform(b.Max, m);
            // A turn can swap which corner is smaller on an axis, so min and max are taken per
            // component to keep each box ordered.
            return new Aabb(Vector3.Min(min, max), Vector3.Max(min, max));
        });
    }

    public Matrix4x4 Turn(int rotation)
    {
        rotation &= 3;
        float cx = FootprintX / 8f, cz = FootprintZ / 8f;
        float sin, cos, tx, tz;
        switch (rotation)
        {
            case 1: (cos, sin, tx, tz) = (0f, 1f, 0f, cx); break;
            case 2: (cos, sin, tx, tz) = (-1f, 0f, cx, cz); break;
            case 3: (cos, sin, tx, tz) = (0f, -1f, cz, 0f); break;
            default: (cos, sin, tx, tz) = (1f, 0f, 0f, 0f); break;
        }
        // Vector3.Transform treats points as row vectors, so (x, z) maps to (x·cos + z·sin + tx,
        // z·cos − x·sin + tz); for rotation 1 that is (z, cx − x), the continuous counterpart of
        // TurnPoint's (z, sizeX − 1 − x) on inclusive cells.
        return new Matrix4x4(
            cos, 0, -sin, 0,
            0, 1, 0, 0,
            sin, 0, cos, 0,
            tx, 0, tz, 1);
    }

    private static (int X, int Z) TurnPoint(int x, int z, int rotation, int sizeX, int sizeZ) => rotation switch
    {
        1 => (z, sizeX - 1 - x),
        2 => (sizeX - 1 - x, sizeZ - 1 - z),
        3 => (sizeZ - 1 - z, x),
        _ => (x, z),
    };
}
