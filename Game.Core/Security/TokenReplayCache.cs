/*
 * Remembers each used ticket id with its expiry, so a repeat can be detected until that time
 * passes.
 */
namespace Game.Core.Security;

public sealed class TokenReplayCache
{
    readonly Dictionary<Guid, DateTimeOffset> _used = [];

    public int Count => _used.Count;

    public bool WasUsed(Guid tokenId, DateTimeOffset now)
    {
        // Purges entries expiring at or before now first, so an expired id reads as unused.
        foreach (var expired in _used.Where(e => e.Value <= now).Select(e => e.Key).ToList()) _used.Remove(expired);
        return _used.ContainsKey(tokenId);
    }

    public void MarkUsed(Guid tokenId, DateTimeOffset expiresAt) => _used[tokenId] = expiresAt;
}
