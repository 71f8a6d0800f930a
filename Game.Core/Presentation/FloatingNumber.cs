using System.Numerics;

namespace Game.Core.Presentation;

/// <summary>One floating number as it is drawn this frame.</summary>
public readonly record struct FloatingNumber(Vector3 Position, int Amount, float Age, float Scale, bool Own, bool Heavy, bool Critical, byte Element, bool Tick, string? Label = null);
