namespace Game.Core.Content;

using System.Text.Json.Serialization;

/// <summary>What a stat is: <c>Main</c> is its base at level 0; <c>Roll</c> is its substat
/// factor.</summary>
public sealed record StatDef(double Main, double Roll);
