/*
 * Wraps a ushort, so identifiers span 0 to 65535, and equality compares that value.
 */
namespace Game.Core.Content;

public readonly record struct RecipeId(ushort Value);
