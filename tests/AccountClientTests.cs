/*
 * Tests sign-in, account status and sign-out through AccountClient against the service stand-in,
 * and the error codes that each kind of refusal becomes.
 */
namespace Jalvavel.Subtitle.Tests;

[Collection("Service")]
public class AccountClientTests
{
    [Fact]
    public async Task SignInGivesATokenThatReadsTheStatusUntilSignOut()
    {
        var session = await AccountClient.LoginAsync("ana", "secret");
        var status = await AccountClient.StatusAsync(session.Token);
        Assert.Equal(("ana", "ana", 60, 60, "free"), (session.User.Username, status.User.Username, status.Quota.LimitMinutes, status.Quota.RemainingMinutes, status.Membership!.Plan));

        await AccountClient.LogoutAsync(session.Token);
        Assert.Equal("SESSION_EXPIRED", (await Assert.ThrowsAsync<InvalidOperationException>(() => AccountClient.StatusAsync(session.Token))).Message);
    }

    [Fact]
    public async Task RefusalsBecomeSessionExpiredRateLimitOrAccountUnavailable()
    {
        Assert.Equal("SESSION_EXPIRED", (await Assert.ThrowsAsync<InvalidOperationException>(() => AccountClient.LoginAsync("ana", "wrong"))).Message);
        foreach (var (status, code) in new[] { (429, "RATE_LIMIT"), (503, "ACCOUNT_UNAVAILABLE") })
        {
            // ServiceFixture.Scripted is set before each login, and the assertion expects that
            // status to reach AccountClient as the paired code.
            ServiceFixture.Scripted = status;
            Assert.Equal(code, (await Assert.ThrowsAsync<InvalidOperationException>(() => AccountClient.LoginAsync("ana", "secret"))).Message);
        }
    }
}
