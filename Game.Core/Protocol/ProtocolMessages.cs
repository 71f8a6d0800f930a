/*
 * Declares three MemoryPack server-to-client records that share the IServerMessage contract. Each
 * constructor only copies its arguments into init-only properties. CrowdPositions keeps the other
 * entities as an opaque byte array and splits it only when Unpack is called, using CrowdPacking.
 */
using System;
using MemoryPack;
using Game.Core.Hub;

namespace Game.Core.Protocol;

/// <summary>Server → client: an interactable object was used, with the hub
/// service it provides and that service's tier.</summary>
[MemoryPackable]
public sealed partial record Interacted : IServerMessage
{
    /// <summary>
    /// Parameter names match the property names, which MemoryPack relies on to pick this
    /// constructor when deserializing, so renaming one side alone breaks that match.
    /// </summary>
    public Interacted(uint ObjectId, HubService Service, byte Tier)
    {
        this.ObjectId = ObjectId;
        this.Service = Service;
        this.Tier = Tier;
    }
    public uint ObjectId { get; init; }
    public HubService Service { get; init; }
    public byte Tier { get; init; }
}

/// <summary>Crowd wire form — own state plus everyone else's packed into one
/// blob.
///
/// Unpacking yields own state first, followed by the other entities.</summary>
[MemoryPackable]
public sealed partial record CrowdPositions : IServerMessage
{
    /// <summary>
    /// Others is stored by reference, not copied, so later changes to the caller's array show
    /// through the record.
    /// </summary>
    public CrowdPositions(uint Tick, uint LastInput, EntityState Own, byte[] Others)
    {
        this.Tick = Tick;
        this.LastInput = LastInput;
        this.Own = Own;
        this.Others = Others;
    }

    /// <summary>Wire-form accessor (an explicit Unpack the caller runs, not a
    /// promoted Entities in the constructor): the packed byte[] goes straight
    /// into the record, and the split into individual states happens only
    /// when a caller asks for it.</summary>
    public EntityPositions Unpack()
    {
        var entities = CrowdPacking.Unpack(Others);
        // One extra slot holds Own at index 0; for example, 3 packed entities give a 4-element
        // array with the others at indices 1 to 3.
        var all = new EntityState[1 + entities.Length];
        int at = 0;
        all[at++] = Own;
        entities.CopyTo(all.AsSpan(at));
        at += entities.Length;
        // Each call unpacks again and allocates new arrays, so callers that need the list more
        // than once should keep the result.
        return new EntityPositions(Tick, LastInput, all);
    }

    public uint Tick { get; init; }
    public uint LastInput { get; init; }
    public EntityState Own { get; init; }
    public byte[] Others { get; init; }
}

/// <summary>Trade account data for one recipient. Carries the whole
/// picture, not a delta.</summary>
[MemoryPackable]
public sealed partial record TradeAccountChanged : IServerMessage
{
    /// <summary>
    /// The arrays are kept by reference.
    /// </summary>
    public TradeAccountChanged(long Coins, TradeStack[] Stacks,
        Game.Core.Island.GearItem[] Gear, bool Unlocked,
        long PlayedSeconds, long SoldToday)
    {
        this.Coins = Coins;
        this.Stacks = Stacks;
        this.Gear = Gear;
        this.Unlocked = Unlocked;
        this.PlayedSeconds = PlayedSeconds;
        this.SoldToday = SoldToday;
    }
    public long Coins { get; init; }
    public TradeStack[] Stacks { get; init; }
    public Game.Core.Island.GearItem[] Gear { get; init; }
    public bool Unlocked { get; init; }
    public long PlayedSeconds { get; init; }
    public long SoldToday { get; init; }
}
