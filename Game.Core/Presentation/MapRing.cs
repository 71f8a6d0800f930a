/*
 * Ring values are built positionally, with init-only properties that only with-expressions can
 * vary.
 */
namespace Game.Core.Presentation
{
    public readonly record struct MapRing(int Rank, float Radius, int CombatLevel);
}
