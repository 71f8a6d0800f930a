/*
 * Linear range: At(0.25) on 10–20 gives 12.5, and Times scales both ends.
 */
namespace Game.Core.Content;
public readonly record struct ValueRange(
	double Min,
	double Max)
{
	public double At(double position)
		=> Min + (Max - Min) * position;
	public ValueRange Times(double factor)
		=> new(Min * factor,
				 Max * factor);
}
