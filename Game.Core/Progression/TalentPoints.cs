/*
 * Holds point counts for a general pool and three branches, and looks up one branch's count.
 */
namespace Game.Core.Progression;

/// <summary>
/// Talent points: a General pool plus the Combat, Gathering and Crafting
/// branches.
/// </summary>
public readonly record struct TalentPoints(
    int General, int Combat, int Gathering, int Crafting)
{
    /// <summary>
    /// Only Combat, Gathering and Crafting map to a field; any other value yields 0, so General is
    /// never read here.
    /// </summary>
    public int Of(TalentBranch branch) => branch switch
    {
        TalentBranch.Combat => Combat,
        TalentBranch.Gathering => Gathering,
        TalentBranch.Crafting => Crafting,
        _ => 0
    };
}
