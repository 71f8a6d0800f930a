/*
 * Predicts the local player's movement and corrects it against the server. Step advances the state
 * for each input and records the input with the state it produced. Reconcile takes the server's
 * acknowledged sequence and state, trims the history up to that sequence, and, if the server
 * disagrees by more than SnapEpsilon, replays the remaining inputs from the server's state. _base
 * always holds the last acknowledged sequence and its state. Advance is shared by Step and the
 * replay, so both apply the same per-sequence push and slow.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Game.Core.Physics;

namespace Game.Core.Simulation;

/// <summary>
/// The locally predicted player: each input is integrated at once and kept until
/// the server acknowledges it, and a correction rewinds to the acknowledged state,
/// adopts the server's state, and replays the inputs after it.
/// </summary>
public sealed class PredictedCharacter
{
    public const float SnapEpsilon = 0.01f;
    public const int HistorySize = 64;

    /// <summary>
    /// One entry per step, oldest first, with consecutive sequences. The capacity is one over
    /// HistorySize because Step adds an entry before trimming back to 64.
    /// </summary>
    private readonly List<Entry> _steps = new(HistorySize + 1);
    /// <summary>
    /// Starts at (0, initial), so sequence 1, the first Step, is the first unacknowledged input.
    /// </summary>
    private (uint Sequence, CharacterState State) _base;

    public PredictedCharacter(CharacterState initial)
    {
        _base = (0, initial);
        Current = initial;
        Previous = initial;
    }

    public CharacterState Current { get; private set; }
    public CharacterState Previous { get; private set; }
    public uint LastSequence { get; private set; }
    public int Corrections { get; private set; }
    public float LargestCorrection { get; private set; }

    /// <summary>The walking-speed stat steps integrate with, so a replayed step runs
    /// at the speed it was first run at.</summary>
    public double MoveSpeed { get; set; }
    public InputSlow Slow { get; set; }
    /// <summary>The latched impulses steps integrate with, looked up by input
    /// sequence, so a replay rebuilds them.</summary>
    public InputPush Push { get; set; }

    /// <summary>
    /// Fires with the old and the new position whenever a reconcile or a reset
    /// moves the player.
    /// </summary>
    public event Action<Vector3, Vector3>? Corrected;

    /// <summary>Integrates one local input and returns its sequence number.</summary>
    public uint Step(in MoveInput input, CollisionWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        Previous = Current;
        // The step's sequence is passed before LastSequence is bumped, so Advance looks up the
        // push and slow under the same number a replay will later use.
        Current = Advance(Current, in input, world, LastSequence + 1);
        LastSequence++;
        _steps.Add(new Entry(LastSequence, input, Current));
        // Past 64 held steps the oldest is dropped, whether or not the server has acknowledged it.
        if (_steps.Count > HistorySize)
        {
            _steps.RemoveAt(0);
        }

        return LastSequence;
    }

    /// <summary>
    /// Copies the unacknowledged inputs — the tail of the buffer — into
    /// <paramref name="destination"/> and returns how many were copied.
    /// </summary>
    public int CopyUnackedInputs(Span<MoveInput> destination)
    {
        // Copies only the newest inputs. With LastSequence 10 and base 4 there are 6
        // unacknowledged, so a 4-slot destination gets sequences 7 to 10, in order.
        int count = Math.Min(
            Math.Min(destination.Length, _steps.Count),
            (int)(LastSequence - _base.Sequence));
        for (int i = 0; i < count; i++)
        {
            destination[i] = _steps[_steps.Count - count + i].Input;
        }

        return count;
    }

    /// <summary>
    /// Reconciles with the server's state after its last processed input. Returns
    /// true when the prediction was replayed from the server's state.
    /// </summary>
    public bool Reconcile(uint ackedSequence, in CharacterState server, CollisionWorld world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // An ack newer than any sent input, or older than the current base, leaves the prediction
        // untouched.
        if (ackedSequence > LastSequence || ackedSequence < _base.Sequence)
        {
            return false;
        }

        Vector3 before = Current.Position;
        // An ack equal to the base has nothing to trim, so only the comparison below runs, against
        // the base state.
        if (ackedSequence != _base.Sequence)
        {
            // With steps 5 to 10 held and ack 7, index is 2: the base becomes the state after 7
            // and steps 5 to 7 are removed, leaving 8 to 10.
            int index = IndexOf(ackedSequence);
            if (index < 0)
            {
                return false;
            }

            _base = (ackedSequence, _steps[index].StateAfter);
            _steps.RemoveRange(0, index + 1);
        }

        // A within-epsilon reconcile changes neither; stepping on it would overwrite
        // the traveled previous with a current that is two ticks old.
        if (Vector3.Distance(_base.State.Position, server.Position) <= SnapEpsilon)
        {
            return false;
        }

        // Each remaining step's StateAfter is rewritten, so a later ack rebases onto corrected
        // states. When nothing remains, Previous and Current both become the server state.
        CharacterState state = server;
        CharacterState previous = state;
        _base = (_base.Sequence, server);
        for (int i = 0; i < _steps.Count; i++)
        {
            previous = state;
            Entry step = _steps[i];
            state = Advance(state, step.Input, world, step.Sequence);
            _steps[i] = step with { StateAfter = state };
        }

        Previous = previous;
        Current = state;

        RegisterMove(before);
        return true;
    }

    /// <summary>Restarts the prediction from an authoritative state; nothing waits
    /// to replay.</summary>
    public void Reset(in CharacterState state)
    {
        Vector3 before = Current.Position;
        _steps.Clear();
        // The base takes LastSequence, so acks for inputs sent before the reset are rejected, and
        // CopyUnackedInputs returns zero until the next Step.
        _base = (LastSequence, state);
        Current = Previous = state;
        if (before != state.Position)
        {
            Corrected?.Invoke(before, state.Position);
        }
    }

    /// <summary>The player at <paramref name="alpha"/> of the way through the current tick.</summary>
    public CharacterState Drawn(float alpha)
    {
        CharacterState drawn = Current;
        // Only position and velocity are blended; every other field comes from Current.
        drawn = drawn with { Position = Vector3.Lerp(Previous.Position, Current.Position, alpha) };
        drawn = drawn with { Velocity = Vector3.Lerp(Previous.Velocity, Current.Velocity, alpha) };
        return drawn;
    }

    // The one place an input becomes a step: a push latched for the sequence is added
    // to the input's lunge, and the walking speed carries the slow for that sequence.
    private CharacterState Advance(
        in CharacterState state,
        in MoveInput input,
        CollisionWorld world,
        uint sequence)
    {
        Vector2 push = Push.At(sequence);
        MoveInput moved = push != Vector2.Zero ? input with { Lunge = input.Lunge + push } : input;
        return CharacterMotor.Step(
            in state,
            in moved,
            world,
            MotorTuning.Current,
            MotorTuning.Current.WalkSpeedOf(MoveSpeed) * Slow.FactorAt(sequence));
    }

    private int IndexOf(uint sequence)
    {
        // Relies on consecutive sequences, so the offset from the first entry is the index.
        return _steps.Count == 0 || sequence < _steps[0].Sequence ? -1 : (int)(sequence - _steps[0].Sequence);
    }

    private void RegisterMove(Vector3 oldPosition)
    {
        float offset = Vector3.Distance(oldPosition, Current.Position);
        // Only offsets above SnapEpsilon count as corrections, but any nonzero move still raises
        // Corrected.
        if (offset > SnapEpsilon)
        {
            Corrections++;
            LargestCorrection = Math.Max(LargestCorrection, offset);
        }

        if (offset > 0f)
        {
            Corrected?.Invoke(oldPosition, Current.Position);
        }
    }

    private readonly record struct Entry(uint Sequence, MoveInput Input, CharacterState StateAfter);
}
