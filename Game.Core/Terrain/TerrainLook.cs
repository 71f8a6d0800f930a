namespace Game.Core.Terrain;

/// <summary>The materials of the terrain's outward-facing surfaces, which no zone repaints.</summary>
/// <param name="Top"> The surface's material. </param>
/// <param name="Below"> The strip under it. </param>
/// <param name="Low"> The material of a side's low part, where there is one. </param>
/// <param name="LowHeight"> How high that low part reaches. </param>
public sealed record TerrainLook(string Top, string Below, string? Low = null, int LowHeight = 0)
{
    /// <summary>Grass over dirt.</summary>
    public static readonly TerrainLook Default = new("core:grass", "core:dirt");
}
