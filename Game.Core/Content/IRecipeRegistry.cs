/*
 * Lookup by identifier may return null, while module removal returns a value-type identifier that
 * can never be null.
 */
namespace Game.Core.Content;

public interface IRecipeRegistry
{
    public int Count { get; }
    public INamedCatalog<ItemCategory> Categories { get; }
    public IRecipe? TryGet(RecipeId id);
    public RecipeId FindImplicitModuleRemoval(ItemId moduleItem);
}
