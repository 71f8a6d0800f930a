/*
 * Data for one weapon modifier kind; any tuning number a row leaves unset stays zero.
 */
namespace Game.Core.Content;
public sealed record WeaponModDef(
	WeaponMod Kind)
{
	public float Seconds { get; init; }
	public float Radius { get; init; }
	public float Interval { get; init; }
	public int Count { get; init; }
	public float Range { get; init; }
	public float Speed { get; init; }
	public float Spread { get; init; }
}
