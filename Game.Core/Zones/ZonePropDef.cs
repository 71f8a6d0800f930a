using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Zones
{
    /// <summary>
    /// Static prop metadata for world generation: collision, burial depth, and size.
    /// </summary>
    public sealed record ZonePropDef(
        string Id,
        ZonePropRole Role,
        Vector3 Size,
        float BuriedMetres,
        Aabb[] Boxes);
}
