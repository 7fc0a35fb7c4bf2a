/*
 * Checks that the agent authenticates once and shares the token across services. A check-in and a
 * run-status read make one auth call between them. InvalidateToken forces a new auth call on the
 * next request. A 401 on check-in leads to re-authentication, and a rejected secret leaves no
 * valid token.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using ObtaLix.Services;

namespace ObtaLix.Tests;

public class AuthenticationTests
{
    [Fact]
    public async Task Token_IsSharedAndReusedWhileValid_AndFetchedAgainAfterInvalidate()
    {
        var api = new ApiHandler();
        using var host = api.BuildHost();
        var auth = host.Services.GetRequiredService<IAuthenticationService>();

        await host.Services.GetRequiredService<ICheckInService>().CheckInAsync();
        // This comes from a different service than the check-in, so the single auth call asserted
        // next shows the token is shared between services, not held per service.
        await host.Services.GetRequiredService<IIngestService>().GetRunStatusAsync("run-1");
        Assert.Equal(1, api.Count("/api/agent/auth"));
        Assert.Contains("\"ClientSecret\":\"local-secret\"", api.Calls[0].Text);
        // Every call after the first auth request must carry the first token the test expects from
        // the API.
        Assert.All(api.Calls.Skip(1), c => Assert.Equal("Bearer token-1", c.Request.Headers.Authorization!.ToString()));

        auth.InvalidateToken();
        Assert.False(auth.IsTokenValid());
        await host.Services.GetRequiredService<ICheckInService>().CheckInAsync();
        Assert.Equal(2, api.Count("/api/agent/auth"));
        Assert.Equal("token-2", auth.GetAccessToken());
    }

    [Fact]
    public async Task CheckIn_ReauthenticatesAfter401_AndAWrongSecretGetsNoToken()
    {
        var api = new ApiHandler();
        var checkIns = 0;
        // The counter makes only the first check-in answer 401. Two auth calls and a last call
        // bearing token-2 then show that the check-in authenticated again and repeated itself.
        api.Routes["/api/agent/checkin"] = _ => ApiHandler.Json(new { tasks = new object[0] },
            ++checkIns == 1 ? HttpStatusCode.Unauthorized : HttpStatusCode.OK);
        using var host = api.BuildHost();

        await host.Services.GetRequiredService<ICheckInService>().CheckInAsync();
        Assert.Equal(2, api.Count("/api/agent/auth"));
        Assert.Equal("Bearer token-2", api.Calls.Last().Request.Headers.Authorization!.ToString());

        api.Routes["/api/agent/auth"] = _ => ApiHandler.Json(new { }, HttpStatusCode.Unauthorized);
        var auth = host.Services.GetRequiredService<IAuthenticationService>();
        // The token is cleared after the auth route was switched to always answer 401, so the next
        // AuthenticateAsync must fail and must not leave a token that passes IsTokenValid.
        auth.ClearToken();
        await Assert.ThrowsAnyAsync<Exception>(() => auth.AuthenticateAsync());
        Assert.False(auth.IsTokenValid());
    }
}
