using Game.Core.Island;
using Game.Core.Security;

namespace Game.Tests;

public class SecurityTests
{
    static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    [Fact]
    public void S1_issued_token_validates_and_survives_its_file_form()
    {
        var now = DateTimeOffset.UtcNow;
        var token = ConnectTokens.Issue(new PlayerIdentity("alice", "Alice", IslandRole.Owner), "alice", "127.0.0.1:7777", Key, now, TimeSpan.FromMinutes(5));
        var copy = ConnectToken.FromBytes(token.ToBytes());
        Assert.Equal(TokenRejection.None, ConnectTokens.Validate(copy.SealedClaims, Key, "127.0.0.1:7777", now, out var claims));
        Assert.Equal("alice", claims!.PlayerId);
    }
}
