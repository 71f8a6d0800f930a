/*
 * Declares the MemoryPack-serializable IClientMessage records: a field-less store-all, a container
 * sort, and an ability use, plus a sequence-stamped ability use that converts back to the plain
 * one.
 */
using Game.Core.Content;
using Game.Core.Island;
using MemoryPack;
using System.Numerics;

namespace Game.Core.Protocol;

[MemoryPackable]
public sealed partial record SortContainerCommand(Container Container) : IClientMessage;

[MemoryPackable]
public sealed partial record StoreAllCommand : IClientMessage;

/// <summary>
/// Sent by a client to fire the ability in <paramref name="Slot"/> towards <paramref name="Aim"/>.
/// <paramref name="RenderTick"/> is the fractional tick on the sender's render clock at the
/// moment it fired.
/// </summary>
[MemoryPackable]
public sealed partial record UseAbilityCommand(AbilitySlot Slot, Vector3 Aim, double RenderTick) : IClientMessage;

/// <summary>
/// An ability firing stamped with the sender-local sequence number it was sent under, so a
/// command can be retried by itself. <see cref="Use"/> rebuilds the plain
/// <see cref="UseAbilityCommand"/> from its fields.
/// </summary>
[MemoryPackable]
public sealed partial record NumberedUseCommand(uint Sequence, AbilitySlot Slot, Vector3 Aim, double RenderTick)
    : IClientMessage
{
    /// <summary>
    /// Builds a new record on every read and drops Sequence, so the number stays on this wrapper;
    /// two reads give distinct instances that compare equal by record value.
    /// </summary>
    public UseAbilityCommand Use => new(Slot, Aim, RenderTick);
}
