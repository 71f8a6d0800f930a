/*
 * Drives prediction for the local player. Each Step copies the island's current speed, slow and
 * push into the predicted character, advances it against the island collision, sends the recent
 * unacknowledged inputs in one batch, then ticks the session. Position packets are filtered to the
 * local entity and passed to the predicted character to reconcile, with the same values refreshed
 * first. A new welcome resets the prediction.
 */
using System;
using System.Numerics;
using Game.Core.Protocol;

namespace Game.Core.Simulation;

/// <summary>
/// One player walking around their island: every tick's input predicted locally, redundantly
/// resent to the host, and replayed over the server's corrections.
///
/// This is the seam a renderer or an input script drives — it has no opinion about either.
///
/// <para>Redundancy is the cheap half of loss resilience: each batch carries the last few inputs as
/// well as the new one, so a single dropped datagram loses nothing because the next one covers it.
/// Without it a lossy link shows up as the character stopping dead every time a packet goes.</para>
/// </summary>
public sealed class PlayerMovement
{
    /// <summary>
    /// Inputs resent per datagram, which rides out a burst of loss without the datagram growing
    /// large.
    /// </summary>
    public const int InputRedundancy = 4;

    private readonly IClientSession        _session;
    /// <summary>
    /// A reused scratch buffer: only its first count entries are sent, copied into a fresh array
    /// for each batch.
    /// </summary>
    private readonly Physics.MoveInput[]   _batch = new Physics.MoveInput[InputRedundancy];

    public PlayerMovement(IClientSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));

        // Construction needs a welcomed session, because the predicted character starts from the
        // welcome's player state.
        if (session.Island.WelcomePlayer is not { } welcome)
            throw new InvalidOperationException("The session has not been welcomed.");

        Predicted = new PredictedCharacter(welcome);

        session.Island.PositionsReceived += Reconcile;

        // On a handover the character is planted where the new island puts them, not carried.
        session.Island.Welcomed += () =>
        {
            Predicted.Reset(session.Island.WelcomePlayer.Value);
        };
    }

    public PredictedCharacter Predicted { get; }

    /// <summary>Advance one tick with the given input and tell the server about it.</summary>
    public void Step(in Physics.MoveInput input)
    {
        // Refreshed on every tick so a change of speed, slow or push applies to the very next
        // predicted input.
        Predicted.MoveSpeed = _session.Island.Stats.MoveSpeed;
        Predicted.Slow      = _session.Island.Slow;
        Predicted.Push      = _session.Island.Push;

        var sequence = Predicted.Step(input, _session.Island.Collision);

        // At most InputRedundancy inputs are copied, and the returned count bounds the slice that
        // is sent.
        var count = Predicted.CopyUnackedInputs(_batch);
        _session.Send(new MoveBatch(sequence, _batch.AsSpan(..count).ToArray()));

        _session.Tick();
    }

    private void Reconcile(EntityPositions positions)
    {
        var self = _session.Island.PlayerEntityId;

        foreach (var snapshot in positions.Entities)
        {
            // Other entities in the packet are ignored, and only the first entry matching the
            // local entity is reconciled.
            if (snapshot.EntityId != self) continue;

            Predicted.MoveSpeed = _session.Island.Stats.MoveSpeed;
            Predicted.Slow      = _session.Island.Slow;
            Predicted.Push      = _session.Island.Push;
            // The values are refreshed exactly as in Step, so the inputs reconciled against the
            // server state and LastInput see the same speed, slow and push a fresh step would.
            Predicted.Reconcile(positions.LastInput, snapshot.State, _session.Island.Collision);
            return;
        }
    }
}
