using MemoryPack;

namespace Game.Core.Protocol;

// New, not-yet-accepted group invite.
// SecondsLeft lets shells render a countdown until the offer auto-expires server-side.
[MemoryPackable]
public sealed partial record GroupInvite(
	[property: MemoryPackOrder(0)] uint Id,
	[property: MemoryPackOrder(1)] string InviterName,
	[property: MemoryPackOrder(2)] float SecondsLeft
);

// Experience total, per-character. The full triple — Level, Into, Size — rather than a
// lone level number: a shell needs all three to turn the server's run of error-corrected
// broadcasts into a movement it actually ends on. A lone level couldn't do that: a run
// that crosses a milestone ends at the target's level but a far smaller Into, and
// replaying only the additions per tick rounds everything between into a burst.
[MemoryPackable]
public sealed partial record ExperienceChanged(
	[property: MemoryPackOrder(0)] long Total,

	[property: MemoryPackOrder(1)] int Level,
	[property: MemoryPackOrder(2)] int Into,
	[property: MemoryPackOrder(3)] int Size,
	[property: MemoryPackOrder(4)] int Gained
) : IServerMessage;
