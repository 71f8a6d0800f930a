/*
 * Runs the player's combat input on the client. TryUse checks the equipped item's slot ability
 * against per-slot ready times and the shared cast end, then sends a numbered use command and
 * queues it for resending. Repeat runs on every position snapshot and sends each queued command
 * again until its count runs out. While a projectile cast is held, Aim sends throttled aim updates
 * tagged with the latest sequence number. Island events reset the cooldowns on welcome and on the
 * player's own respawn.
 */
using System.Numerics;
using Game.Core.Content;
using Game.Core.Island;
using Game.Core.Progression;
using Game.Core.Protocol;
using Game.Core.Simulation;
namespace Game.Core.Combat;
/// <summary>The client's side of combat: the slot cooldowns, the
/// hold-to-fire aim, and the repeated sends of every cast.</summary>
public sealed class CombatClient
{
	// each cast goes out once more on each of this many snapshots.
	private const int Repeats = 2;
	private readonly IClientSession _session;
	private readonly ContentRegistry _content;
	private readonly RemotePlayers _remotes;
	/// <summary>
	/// Local time, in seconds, at which each of the four slots is ready again, indexed by the
	/// slot's integer value.
	/// </summary>
	private readonly double[] _ready = new double[4];
	private double _castEnd;
	private uint _sequence;
	private bool _shooting;
	private double _nextAim;
	/// <summary>
	/// Commands already sent that still owe resends, each with how many resends are left.
	/// </summary>
	private readonly List<(NumberedUseCommand Command, int Left)> _repeats = new();
	public CombatClient(IClientSession session, ContentRegistry content,
		RemotePlayers remotes)
	{
		_session = session
			?? throw new ArgumentNullException(nameof(session));
		_content = content
			?? throw new ArgumentNullException(nameof(content));
		_remotes = remotes
			?? throw new ArgumentNullException(nameof(remotes));
		// a fresh world starts with no cooldowns, no held shot and
		// nothing left to repeat.
		session.Island.Welcomed += () =>
		{
			Array.Clear(_ready);
			_castEnd = 0;
			_shooting = false;
			_repeats.Clear();
		};
		// the repeats go out with each snapshot.
		session.Island.PositionsReceived +=
			_ => Repeat();
		// a respawn of the character clears its slot cooldowns.
		session.Island.EntityRespawned += respawned =>
		{
			// Only the player's own respawn counts here, and _castEnd is left as it is.
			if (respawned.EntityId
					== session.Island.PlayerEntityId)
				Array.Clear(_ready);
		};
	}
	/// <summary>What the character is currently equipped to fight
	/// with, or null without it.</summary>
	public KitId? Kit
		=> _session.Island.EquippedItem is GearItem item
			? _content.KitOf(item.Item) : null;
	/// <summary>The ability in the character's hand for one slot, or
	/// null without one.</summary>
	public AbilityDef? AbilityIn(AbilitySlot slot)
	{
		if (_session.Island.EquippedItem is not GearItem item)
			return null;
		if (_content.AbilityIn(item.Item, slot) is not AbilityId id)
			return null;
		return _content[id];
	}
	/// <summary>Raised when a cast has been sent.</summary>
	public event Action<AbilityDef, AbilitySlot, Vector3>? Used;
	public bool Dead => _session.Island.IsDead(
		_session.Island.PlayerEntityId);
	/// <summary>One slot's cooldown left, or the cast still running,
	/// whichever ends later.</summary>
	public double CooldownLeft(AbilitySlot slot, double localSeconds)
		=> Math.Max(0,
			Math.Max(_ready[(int)slot], _castEnd) - localSeconds);
	/// <summary>Cast the slot's ability: the command goes now and
	/// is repeated on the next snapshots. Null when nothing was cast:
	/// not joined, dead, nothing there, still on its cooldown, or the
	/// aim is not finite and non-zero.</summary>
	public AbilityDef? TryUse(AbilitySlot slot, Vector3 aim,
		double localSeconds)
	{
		if (!_session.Island.Joined || Dead)
			return null;
		if (AbilityIn(slot) is not AbilityDef ability)
			return null;
		// CooldownLeft also counts _castEnd, so a cast in progress blocks every slot, not just its
		// own.
		if (CooldownLeft(slot, localSeconds) > 0)
			return null;
		// Aims that are not finite or are nearly zero length are rejected, so Normalize never gets
		// a zero vector.
		if (!MessageValidation.IsFinite(aim)
				|| aim.LengthSquared() < 1e-6f)
			return null;
		aim = Vector3.Normalize(aim);
		var command = new NumberedUseCommand(
			++_sequence, slot, aim,
			_remotes.RenderTick(localSeconds) ?? 0);
		_session.Send(command);
		// With Repeats at 2, a command goes out three times: now, then on each of the next two
		// snapshots.
		_repeats.Add((command, Repeats));
		// the character's attack speed shortens the slot's cooldown.
		_ready[(int)slot] = localSeconds
			+ CombatRules.CooldownTicks(ability, AttackSpeed) / (double)FixedTick.Rate;
		// Ticks become seconds at 30 per second here and above, so a 45-tick cast ends 1.5 s
		// later. Only projectile casts start a held shot, and its first aim update can go one tick
		// after the cast.
		_castEnd = localSeconds + CombatRules.CastTicks(ability) / (double)FixedTick.Rate;
		(_shooting, _nextAim) = (ability.Kind == AbilityKind.Projectile,
			localSeconds + (1.0 / FixedTick.Rate));
		Used?.Invoke(ability, slot, aim);
		return ability;
	}
	/// <summary>Whether the last cast is still running.</summary>
	public bool Casting(double localSeconds)
		=> localSeconds < _castEnd;
	/// <summary>The aim's steps while a shot is held. A step while no
	/// shot is held is nothing, not an error.</summary>
	public void Aim(Vector3 aim, double localSeconds)
	{
		// once the cast is over, one last aim is sent and the hold ends.
		bool settled = localSeconds >= _castEnd;
		// Before the cast ends, aims are throttled to one per 1/30 s. Once it ends, the next valid
		// aim goes out at once and ends the hold.
		if (!_shooting || (!settled && localSeconds < _nextAim)
				|| !MessageValidation.IsFinite(aim)
				|| aim.LengthSquared() < 1e-6f)
			return;
		// The aim carries the current sequence number, which ties it to the latest cast.
		_session.Send(new AimCommand(_sequence, Vector3.Normalize(aim)));
		(_shooting, _nextAim) =
			(!settled, localSeconds + (1.0 / FixedTick.Rate));
	}
	private double AttackSpeed
	{
		get
		{
			StatSheet st = _session.Island.Stats;
			double buff = _session.Island.Buffs.Total(
				StatKind.AttackSpeed, _session.Now,
				TimeSpan.FromSeconds(0.5));
			// Buffs can lift speed up to SpeedCap, but a base above the cap is kept. Base 1.2 with
			// buff 0.5 and cap 1.5 gives 1.5; base 1.8 with the same buff and cap gives 1.8.
			return Math.Min(st.AttackSpeed + buff,
				Math.Max(st.AttackSpeed, _content.Progression.SpeedCap));
		}
	}
	/// <summary>Sends each pending command again and drops those whose
	/// repeats are used up.</summary>
	private void Repeat()
	{
		for (int i = 0; i < _repeats.Count; i++)
		{
			var (command, left) = _repeats[i];
			_session.Send(command);
			_repeats[i] = (command, left - 1);
		}
		// Expired entries are removed only after the loop, so the indices stay stable while
		// sending.
		_repeats.RemoveAll(r => r.Left <= 0);
	}
}
