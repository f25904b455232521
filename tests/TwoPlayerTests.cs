using Xunit;

// A client's sun account on the host maps back to the peer its balance is sent to.
public class TwoPlayerTests
{
    [Fact]
    public void PeerAccountGivesBackItsPeerId()
    {
        Assert.True(EconomyAccountId.TryFromPeerId("1234", out var account));
        Assert.True(account.TryGetPeerId(out long peer));
        Assert.Equal(1234, peer);
    }

    [Fact]
    public void LocalAndMissingAccountsHaveNoPeer()
    {
        Assert.False(EconomyAccountId.Local.TryGetPeerId(out _));
        Assert.False(default(EconomyAccountId).TryGetPeerId(out _));
        Assert.False(new EconomyAccountId("peer:0").TryGetPeerId(out _));
    }
}
