using System.Collections.Generic;
using System.Linq;

namespace Game.Core.Terrain;

/// <summary>What a zone puts on the ground under it — its top layers, what lies below, and its rock.</summary>
/// <param name="Top"> The material of a column's top layers. </param>
/// <param name="Below"> Everything under that. </param>
/// <param name="Dark"> The rock in the shade. </param>
/// <param name="Light"> The rock in the light. </param>
public sealed record TerrainPaint(string Top, string Below, string? Dark = null, string? Light = null)
{
    /// <summary>Every material this paint names.</summary>
    public IEnumerable<string> Materials => new[] { Top, Below, Dark, Light }.OfType<string>();
}
