/*
 * Declares the server-to-client messages as a MemoryPack union. Each record is tagged with a fixed
 * number on IServerMessage, so a message serialized through the interface carries its tag and
 * comes back as the same record type. Changing or reusing a tag number would change how
 * already-encoded messages are read.
 */
using MemoryPack;


namespace Game.Core.Protocol
{
    [MemoryPackable]
    public sealed partial record ObjectRemoved(uint ObjectId) : IServerMessage;

    [MemoryPackable]
    public sealed partial record InventoryChanged(
        Island.InventoryState Bag,
        Island.InventoryState Storage,
        Island.GearItem[] Equipped
    ) : IServerMessage
    {
        /// <summary>
        /// One shared instance with an empty bag, empty storage and a zero-length Equipped array,
        /// so a cleared inventory can be sent without building a new message.
        /// </summary>
        public static readonly InventoryChanged Empty = new(
            Island.InventoryState.Empty,
            Island.InventoryState.Empty,
            []
                );
    }

    [MemoryPackable]
    public sealed partial record EntityPositions(
        uint Tick,
        uint LastInput,
        EntityState[] Entities
    ) : IServerMessage;

    /// <summary>
    /// A command was denied by the rules engine.
    /// </summary>
    [MemoryPackable]
    public sealed partial record CommandRejected(
        CommandKind Command,
        uint Target,
        Island.RuleError Error
    ) : IServerMessage;
}
