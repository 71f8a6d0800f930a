/*
 * Holds the buffs from the latest server push, stamping each timed one with a local expiry when it
 * arrives so remaining time and stat totals can later be worked out against a caller-supplied
 * local clock. Set replaces the whole list, Clear empties it, and Running and Total only read it.
 */
namespace Game.Core.Protocol;

using Game.Core.Progression;

/// <summary>Client 端的 buff 清單。剩餘秒數由本機自算（`expiresAt` vs 本機時間），
/// 不跟伺服器同步以免網路攪動；`BuffsChanged` 只在上線/狀態改變時推一次。
/// <see cref="Clear"/> 會清空整個清單，直到伺服器下一次推送。</summary>
public sealed class ClientBuffs
{
    /// <summary><c>ExpiresAt</c> 有值 = 定時 buff；<c>null</c> = 限次 buff。</summary>
    private readonly List<(BuffState Buff, DateTimeOffset? ExpiresAt)> _buffs = new();

    public IReadOnlyList<(BuffState Buff, DateTimeOffset? ExpiresAt)> All => _buffs;

    /// <summary>伺服器推 <see cref="BuffsChanged"/> 到。</summary>
    public void Set(BuffsChanged changed, DateTimeOffset localNow)
    {
        ArgumentNullException.ThrowIfNull(changed);
        _buffs.Clear();
        foreach (var b in changed.Buffs)
        {
            // A Seconds of zero or less gives a null expiry, so that buff is kept as use-limited
            // and never runs out locally; Seconds 30 set at 12:00:00 expires at 12:00:30.
            _buffs.Add((b, b.Seconds > 0 ? localNow + TimeSpan.FromSeconds(b.Seconds) : null));
        }
    }

    /// <summary>清空所有 buff。伺服器下一次 <see cref="Set"/> 會還原真正狀態。</summary>
    public void Clear()
    {
        _buffs.Clear();
    }

    /// <summary>仍有效、剩餘秒數 &gt; 0（定時 buff）或 null（限次 buff）。</summary>
    public IEnumerable<(BuffState Buff, double? RemainingSeconds)> Running(DateTimeOffset localNow)
    {
        foreach (var (b, exp) in _buffs)
        {
            if (exp is null)
            {
                // 限次 buff：沒有到期時間，一直留著。
                yield return (b, null);
                continue;
            }

            // A time equal to the expiry counts as expired, so a timed buff is never yielded with
            // zero seconds left.
            if (localNow < exp.Value)
            {
                yield return (b, (exp.Value - localNow).TotalSeconds);
            }
        }
    }

    /// <summary>指定屬性來自 buff 的加成總和。只計 self-scope（無目標）的 buff。
    /// <paramref name="margin"/> 模擬「現在 + 一段時間」，近過期的定時 buff 在這段時間內到期就不計入。</summary>
    public double Total(StatKind stat, DateTimeOffset localNow, TimeSpan margin = default)
    {
        double t = 0.0;
        foreach (var (b, exp) in _buffs)
        {
            if (b.Stat != stat || b.Target is not null)
            {
                continue;
            }

            // 定時 buff 已到期（含 margin）就不算。
            if (exp is not null && localNow >= exp.Value - margin)
            {
                continue;
            }

            t += b.Value;
        }
        return t;
    }
}
