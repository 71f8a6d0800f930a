/*
 * Value-equal record struct: two stacks are equal when both the item and the count match.
 */
namespace Game.Core.Content;

public readonly record struct ItemStack(ItemId Item, int Count);
