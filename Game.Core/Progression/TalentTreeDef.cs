/*
 * Defines talent nodes and the branches that group them; a node links to its prerequisite nodes
 * only through the ids in Requires.
 */
using Game.Core.Combat;

namespace Game.Core.Progression;

/// <summary>
/// One talent-tree node: its branch, maximum rank, the stats and perks it
/// grants, and the ids of the nodes it requires.
/// </summary>
public sealed record TalentNodeDef(
    string Id,
    string Name,
    TalentBranch Branch,
    int MaxRank,
    IReadOnlyList<StatAmount> Stats,
    IReadOnlyList<PerkAmount> Perks,
    IReadOnlyList<string> Requires);

/// <summary>
/// Pairs a branch with its display name and node list, while each node also carries its own Branch
/// value.
/// </summary>
public sealed record TalentBranchDef(
    TalentBranch Branch,
    string Name,
    IReadOnlyList<TalentNodeDef> Nodes);
