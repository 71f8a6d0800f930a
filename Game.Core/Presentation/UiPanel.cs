using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>Where a panel sits against the screen: its rectangle, and the anchor and pivot it is placed by.</summary>
public readonly record struct UiPanel(UiRect Area, Vector2 Anchor, Vector2 Pivot);
