/*
 * Keeps a token count and a list of recently said lines for one player. Each call that reads state
 * first runs Refill, which adds tokens for the time elapsed and forgets lines older than the
 * repeat window. Take then either charges a token and remembers the line, or mutes.
 */
using System;
using System.Collections.Generic;
using Game.Core.Island;

namespace Game.Core.Social;

/// <summary>
/// A player's chat bucket: tokens refill by the second up to the burst, and a line repeated too often within the
/// repeat window counts against the player too. Breaking the limit mutes.
/// </summary>
public sealed class ChatLimiter
{
	/// <param name="rules"> The rules in force. </param>
	public ChatLimiter( ChatRules rules )
	{
		Rules = rules;

		_recent = new List<(string text, DateTimeOffset at)>();
		// Starts with the full burst; _last is still default, so the first Refill adds nothing.
		_tokens = Rules.Burst;
	}

	/// <summary>Until when this player is muted.</summary>
	public DateTimeOffset MutedUntil { get; private set; }

	private ChatRules Rules;

	private readonly List<(string text, DateTimeOffset at)> _recent;

	private double _tokens;

	private DateTimeOffset _last;

	/// <summary>Whether this limiter is unmuted, has its full allowance and remembers no recent lines.</summary>
	public bool IsFresh( DateTimeOffset now )
	{
		Refill( now );

		return now >= MutedUntil && _tokens >= Rules.Burst && _recent.Count == 0;
	}

	/// <summary>Mutes this one until the given instant, unless it is already muted for longer.</summary>
	public void Mute( DateTimeOffset until )
	{
		if ( until > MutedUntil ) MutedUntil = until;
	}

	/// <summary>Lifts a mute.</summary>
	public void Unmute()
	{
		// The default instant is the earliest there is, so any now counts as unmuted.
		MutedUntil = default;
	}

	/// <summary>Takes one line off the allowance, or refuses it — whether the player is already muted, or this line breaks the allowance.</summary>
	/// <returns>Whether the text may be said to the others — <see cref="RuleError.None"/> or <see cref="RuleError.Muted"/>.</returns>
	public RuleError Take( string text, DateTimeOffset now )
	{
		ArgumentNullException.ThrowIfNull(text);

		Refill( now );

		if ( now < MutedUntil ) return RuleError.Muted;

		// Matching ignores letter case, so a line repeated in different capitals still counts.
		var repeats = _recent.FindAll( r => string.Equals( r.text, text, StringComparison.OrdinalIgnoreCase ) );

		// Example: with MaxRepeats 3, the fourth identical line within the window mutes; refused
		// lines cost no token and are not remembered.
		if ( _tokens < 1.0 || repeats.Count >= Rules.MaxRepeats )
		{
			MutedUntil = now + Rules.Mute;
			// Forgetting the lines means repeats counted before the mute cannot set off another
			// mute right after it ends.
			_recent.Clear();

			return RuleError.Muted;
		}

		_tokens--;
		_recent.Add( (text, now) );

		return RuleError.None;
	}

	private void Refill( DateTimeOffset now )
	{
		var seconds = (now - _last).TotalSeconds;

		// Example: with Burst 5, PerSecond 0.5 and 2 tokens, a call 4 seconds later gives 4; a
		// clock that steps back adds nothing but still moves _last.
		if ( _last != default && seconds > 0.0 ) _tokens = Math.Min( Rules.Burst, _tokens + seconds * Rules.PerSecond );

		_last = now;

		_recent.RemoveAll( r => now - r.at >= Rules.RepeatWindow );
	}
}
