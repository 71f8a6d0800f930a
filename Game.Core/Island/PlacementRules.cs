/*
 * Decides whether an object kind may sit at a grid cell on an island, then applies placing, moving
 * and lifting to the island's state. Place and Move both run their own checks first and then call
 * CanPlace. CanPlace tests the map bounds, overlaps with grounded objects, and the player's
 * keep-clear box. All refusals come back as a RuleError before anything changes, so a refused call
 * leaves storage and objects untouched. PickUp works the other way round: it adds up what a placed
 * object holds and returns it to storage, either as a plain item or as a levelled gear piece.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Game.Core.Content;
using Game.Core.Physics;
using Game.Core.Terrain;

namespace Game.Core.Island;

/// <summary>Where things may be put down.</summary>
public static class PlacementRules
{
    /// <summary>How far a player's reach is.</summary>
    public const float RangeMetres = 8f;

    /// <summary>
    /// The grid any placement snaps to: eight voxels, a metre.
    /// </summary>
    public const int GridCells = 8;

    /// <summary>Voxels in a metre.</summary>
    private const int VoxelsPerMetre = 8;

    /// <summary>Snaps a cell to the grid.</summary>
    /// <returns><paramref name="cell"/> rounded to the nearest grid point.</returns>
    public static int Snap(int cell) => (int)Math.Floor((cell + GridCells / 2d) / GridCells) * GridCells;

    /// <summary>Whether a footprint overlaps the land.</summary>
    public static bool Overlaps(ObjectShape shape, int cellX, int cellZ, HeightMap area)
    {
        ArgumentNullException.ThrowIfNull(shape);
        ArgumentNullException.ThrowIfNull(area);

        // Half-open interval test on both axes, so touching edges do not count. With cellX 0,
        // footprint 8 and an area whose OriginVoxelX is 8, the second condition fails (8 < 8), so
        // there is no overlap.
        return cellX < area.OriginVoxelX + area.SizeX
            && area.OriginVoxelX < cellX + shape.FootprintX
            && cellZ < area.OriginVoxelZ + area.SizeZ
            && area.OriginVoxelZ < cellZ + shape.FootprintZ;
    }

    /// <summary>The centre of a footprint, in world xz.</summary>
    public static Vector2 FootprintCentre(ObjectShape shape, int cellX, int cellZ)
    {
        ArgumentNullException.ThrowIfNull(shape);
        // Adds half the footprint in cells and divides by GridCells to get metres. A 16-cell
        // footprint at cellX 8 gives (8 + 8) / 8 = 2.
        return new((cellX + shape.FootprintX / 2f) / GridCells, (cellZ + shape.FootprintZ / 2f) / GridCells);
    }

    /// <summary>
    /// Whether a kind fits at a cell on this island.
    /// </summary>
    /// <param name="objects">
    /// What is already here.
    /// </param>
    /// <param name="content">
    /// What the kind looks like, against what is there.
    /// </param>
    /// <param name="map">
    /// The land, and the map it must lie inside.
    /// </param>
    /// <param name="kind">
    /// What is to be put down.
    /// </param>
    /// <param name="cellX">
    /// The corner, in cells.
    /// </param>
    /// <param name="cellZ">
    /// The corner's other axis, in cells.
    /// </param>
    /// <param name="keepClear">
    /// The player's box, which the placed thing must not reach. Null skips the check.
    /// </param>
    /// <param name="offsetY">
    /// The lift above the ground; anything off the ground skips the overlap checks.
    /// </param>
    /// <param name="rotation">
    /// Quarter turns; the footprint is turned with it.
    /// </param>
    public static RuleError CanPlace(IEnumerable<PlacedObject> objects, ContentRegistry content, HeightMap map, ObjectKindId kind, int cellX, int cellZ, Aabb? keepClear, int offsetY = 0, int rotation = 0)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(map);

        // The footprint is turned before the bounds check, so a turned object must fit the map
        // with its swapped sides. The upper limit is inclusive. With origin 0, map size 64 and
        // footprint 16, cellX may run from 0 to 48.
        ObjectShape shape = content[kind].Shape.Turned(rotation);
        if (cellX < map.OriginVoxelX
            || cellX > map.OriginVoxelX + map.SizeX - shape.FootprintX
            || cellZ < map.OriginVoxelZ
            || cellZ > map.OriginVoxelZ + map.SizeZ - shape.FootprintZ)
        {
            return RuleError.OutsideMap;
        }

        // A roof holds no occupant, so its footprint is free — that is what lets a pier run
        // over a boatyard's deck.
        if (!PlacedObject.OnGround(offsetY))
        {
            // A lifted object returns before both the overlap loop and the keep-clear check.
            return RuleError.None;
        }

        foreach (PlacedObject other in objects)
        {
            if (!PlacedObject.OnGround(other.OffsetY))
            {
                // Only grounded objects can block, so something lifted never stops a grounded
                // placement below it.
                continue;
            }

            (int otherX, int otherZ) = content[other.Kind].Shape.Footprint(other.Rotation);
            // Each other object's footprint uses its own rotation. The test is the same half-open
            // one as Overlaps, so objects placed edge to edge are allowed.
            if (cellX < other.CellX + otherX
                && other.CellX < cellX + shape.FootprintX
                && cellZ < other.CellZ + otherZ
                && other.CellZ < cellZ + shape.FootprintZ)
            {
                return RuleError.Overlaps;
            }
        }

        // A planned thing may not put the player in somewhere to die
        if (keepClear is { } exit)
        {
            // The origin is taken at lift 0, which matches this branch being reached only for
            // grounded placements. Each collision box is moved there and tested against the
            // player's box.
            Vector3 origin = IslandGeometry.Origin(map, shape, cellX, cellZ, 0);
            foreach (Aabb box in shape.Boxes)
            {
                if (box.Translate(origin).Intersects(in exit))
                {
                    return RuleError.BlocksPlayer;
                }
            }
        }

        return RuleError.None;
    }

    /// <summary>Puts a held item down on an island, and uses it up.</summary>
    ///
    /// <param name="island">The island.</param>
    /// <param name="content">The content snapshot.</param>
    /// <param name="map">The island's land.</param>
    /// <param name="item">Which item.</param>
    /// <param name="cellX">Where.</param>
    /// <param name="cellZ">The other axis.</param>
    /// <param name="keepClear">The player's box, if it is being put where they are.</param>
    /// <param name="now">Now, for the stamp.</param>
    /// <param name="rotation">Which way round.</param>
    /// <param name="piece">
    /// Which gear piece levels the workshop being built, if any — its level becomes the
    /// structure's. Irrelevant for everything else; the default takes one of an unleveled item.
    /// </param>
    public static RuleError Place(IslandState island, ContentRegistry content, Game.Core.Terrain.HeightMap map, Game.Core.Content.ItemId item, int cellX, int cellZ, Aabb? keepClear, DateTimeOffset now, int rotation = 0, Guid piece = default)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        // Guards the content indexer below, which takes the item's Value as a position in Items.
        if (item.Value >= content.Items.Count)
        {
            return RuleError.UnknownItem;
        }

        ItemDef definition = content[item];
        if (definition.Kind != ItemKind.Placeable || !content.TryGetObject(definition.Id, out ObjectKindId kind))
        {
            return RuleError.NotPlaceable;
        }

        // A workshop is leveled by one of its own gear pieces, whole and at its
        // level — the level is its number.
        int pieceLevel = 1;
        // With no piece, at least one plain item must be in storage. With a piece, the gear must
        // exist, be of this item and have a level of at least 1. The assignment inside the
        // condition records that level, so pieceLevel stays 1 only on the plain path.
        if (piece == default
            ? island.Storage.Count(item) == 0
            : !island.Storage.TryGetGear(piece, out GearItem gear) || gear.Item != item || (pieceLevel = gear.Level) < 1)
        {
            return RuleError.MissingResources;
        }

        // The island's producers share its factory slots — refused here, before anything is used
        if (IslandRules.IsFactory(content[kind]) && !IslandRules.HasFactorySlot(island, content))
        {
            // Factory slots, uniqueness, grid and footprint are all checked before anything is
            // removed from storage, so every refusal consumes nothing.
            return RuleError.NoProducerSlot;
        }

        if (content[kind].Unique && island.Objects.Values.Any(o => o.Kind == kind))
        {
            return RuleError.AlreadyHaveOne;
        }

        // Nothing snaps; the action is refused off the grid
        if (cellX % GridCells != 0 || cellZ % GridCells != 0)
        {
            // A coordinate must be an exact multiple of 8: 16 passes, 12 is refused, and nothing
            // is rounded.
            return RuleError.OffGrid;
        }

        // Brings any turn count into 0 to 3. For example, 5 becomes 1 and -1 becomes 3, because of
        // two's-complement masking.
        rotation &= 3;
        // No offsetY is passed, so a placement from storage always lands on the ground and goes
        // through the overlap and player checks.
        RuleError refused = CanPlace(island.Objects.Values, content, map, kind, cellX, cellZ, keepClear, rotation: rotation);
        if (refused != RuleError.None)
        {
            return refused;
        }

        // the consumable is always the tool — the piece, carried whole at its level, or one plain item
        if (piece == default)
        {
            // The count check above made sure at least one plain item is present.
            island.Storage.TryRemove([new ItemStack(item, 1)]);
        }
        else
        {
            island.Storage.RemoveGear(piece);
        }
        // The new object carries the piece's level, or 1, and is stamped with now.
        island.Add(new(
            island.AllocateObjectId(), kind, cellX, cellZ, pieceLevel, now, null, 0, null, null, Rotation: rotation));
        // Runs after the object is added, so the warehouse sync sees the new structure.
        ContainerRules.SyncWarehouse(island, content);
        return RuleError.None;
    }

    /// <summary>Whether an object of this kind lifts and carries at all.</summary>
    public static bool IsMovable(ObjectDef definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Any kind that can be picked up is movable. Kinds in the listed categories are also
        // movable even when they cannot be picked up.
        return definition.CanPickUp
            || definition.Category is ObjectCategory.Producer or ObjectCategory.Warehouse or ObjectCategory.Workshop
                or ObjectCategory.Home or ObjectCategory.Park or ObjectCategory.Shop;
    }

    /// <summary>
    /// Translates a placed object's cell origin and turn — refused off the grid, outside the map, or into another
    /// object, the same as place; keepClear is refused as in place.
    /// </summary>
    public static RuleError Move(IslandState island, ContentRegistry content, HeightMap map, uint objectId, int cellX, int cellZ, int rotation, Aabb? keepClear)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.Objects.TryGetValue(objectId, out PlacedObject current))
        {
            return RuleError.UnknownObject;
        }

        if (!IsMovable(content[current.Kind]))
        {
            return RuleError.NotMovable;
        }

        // Same grid rule as Place: a misaligned target is refused, not snapped.
        if (cellX % GridCells != 0 || cellZ % GridCells != 0)
        {
            return RuleError.OffGrid;
        }

        rotation &= 3;
        // The object itself is left out, so its old footprint cannot block its new one. Its
        // current lift is passed on, so a lifted object moves without overlap or player checks.
        RuleError refused = CanPlace(island.Objects.Values.Where(o => o.Id != objectId), content, map,
            current.Kind, cellX, cellZ, keepClear, current.OffsetY, rotation);
        if (refused != RuleError.None)
        {
            return refused;
        }

        // Only the cell and turn change; level, stamps, boost and every other field carry over.
        island.Replace(current with { CellX = cellX, CellZ = cellZ, Rotation = rotation });
        return RuleError.None;
    }

    /// <summary>Whether a placed object can be taken back up — has the kind, has not harvested this cycle.</summary>
    public static bool IsPickable(ObjectDef definition, PlacedObject obj)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(obj);
        // This matches the first two refusals in PickUp but not the boost check, so a true result
        // does not guarantee that PickUp will succeed.
        return definition.CanPickUp && obj.HarvestedAt is null;
    }

    /// <summary>
    /// Lifts a placed object back into storage with what it holds — nothing vanishes, and a
    /// levelled one comes back as a gear piece at its level.
    /// </summary>
    public static RuleError PickUp(IslandState island, ContentRegistry content, uint objectId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(island);
        ArgumentNullException.ThrowIfNull(content);

        if (!island.Objects.TryGetValue(objectId, out PlacedObject obj))
        {
            return RuleError.UnknownObject;
        }

        ObjectDef definition = content[obj.Kind];
        if (!definition.CanPickUp)
        {
            return RuleError.NotPickable;
        }

        if (obj.HarvestedAt is not null)
        {
            // A harvest stamp means the object was harvested this cycle, and it stays down until
            // the stamp is cleared.
            return RuleError.NotRegrown;
        }

        // A boosted producer cannot be lifted until the boost ends
        if (obj.Boost is { Until: var boostUntil } && boostUntil > now)
        {
            // The comparison is strict, so lifting is allowed at the exact Until instant.
            return RuleError.Boosted;
        }

        Inventory storage = island.Storage;
        ItemId item = content.Item(definition.Id);
        ItemStack production = new(item, 0);
        ItemStack product = new(item, 0);
        // An object at level 1 comes back as one plain item, and only higher levels return as a
        // gear piece.
        bool levelled = Levelled(definition) && obj.Level > 1;
        if (definition.Producer is { } producer)
        {
            int stored = ProducerRules.Stored(obj, producer, now);
            // Uses whatever output has built up by now, sized by the producer's output at the
            // object's level.
            production = new ItemStack(ProducerRules.OutputOf(content, producer, obj.Level), stored);
        }

        if (definition.Workshop is { } workshop)
        {
            (production, product) = WorkshopRules.Contents(content, obj, workshop, now);
        }

        // Stacks with a count of zero stand for nothing held. In the levelled case the plain item
        // is left out, and 1 is passed to Fits for the single gear piece added below.
        IReadOnlyList<ItemStack> extra = levelled
            ? [production, product]
            : [production, product, new ItemStack(item, 1)];
        if (!storage.Fits(extra, levelled ? 1 : 0))
        {
            return RuleError.InventoryFull;
        }

        // Both stacks are added even when their count is zero, which happens for an object with
        // neither a producer nor a workshop.
        storage.TryAdd(production.Item, production.Count);
        storage.TryAdd(product.Item, product.Count);

        // The object is removed only after Fits has passed, so a full inventory leaves the island
        // as it was.
        island.Remove(obj.Id);
        if (levelled)
        {
            // the whole piece, at its level
            storage.AddGear(new(Guid.NewGuid(), item, obj.Level, 0, 1, 0));
        }
        else
        {
            storage.TryAdd(item, 1);
        }

        return RuleError.None;
    }

    /// <summary>
    /// The level a kind of object tops out at — its producer's, its workshop's, and nothing for a
    /// plain object.
    /// </summary>
    public static int MaxLevelOf(Game.Core.Content.ContentRegistry content, Game.Core.Content.ItemId item)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Maps the item to its object kind through the item definition's Id. An item with no
        // object kind tops out at 0.
        if (content.TryGetObject(content[item].Id, out Game.Core.Content.ObjectKindId kind))
        {
            Game.Core.Content.ObjectDef definition = content[kind];
            // The producer's maximum is used first, and a workshop's only when there is no
            // producer.
            return definition.Producer?.MaxLevel ?? definition.Workshop?.MaxLevel ?? 0;
        }

        return 0;
    }

    /// <summary>Whether a kind of object carries a level, and so comes back up as a gear piece.</summary>
    private static bool Levelled(ObjectDef definition) => definition.Producer is not null || definition.Workshop is not null;
}
