/*
 * Tests for TelroZoAuth, the account client, run against an in-memory token store and a fake
 * account server whose requests are recorded and whose answers can be swapped per test. The tests
 * cover several paths: a password sign-in that stores the session, failures that leave the store
 * empty, and restore or refresh as the injected clock moves toward expiry. They also check
 * sign-out that clears the store even when the server fails, backend calls limited to listed paths
 * and the signed-in user, and strict parsing of the browser callback request.
 */
using System.Text;
using System.Text.Json;

namespace QuameLia.Tests;

public class AccountTests
{
    /// <summary>
    /// Fixed clock value; every expiry the tests check is measured from it.
    /// </summary>
    const ulong Now = 1_700_000_000;

    /// <summary>
    /// Builds a client over the shared store and server so that a second instance can restore what
    /// the first stored; the clock defaults to the fixed value.
    /// </summary>
    static TelroZoAuth Auth(MemoryTokenStore store, FakeAccountServer server, Func<ulong>? clock = null) =>
        new(FakeAccountServer.Config, store, server, clock ?? (() => Now));

    /// <summary>
    /// Runs the operation, requires it to throw AccountFailure, and returns only its Reason so each
    /// case compares one kind.
    /// </summary>
    static async Task<AccountFailure.Kind> Failure(Func<Task> operation) =>
        (await Assert.ThrowsAsync<AccountFailure>(operation)).Reason;

    [Fact]
    public async Task SignInStoresTheSessionFromThePasswordGrant()
    {
        var (store, server) = (new MemoryTokenStore(), new FakeAccountServer());
        // The standard fake answer issues tokens a1/r1 for user u1, and the stored expires_at is
        // Now + 3600.
        var info = await Auth(store, server).SignInAsync("ala@example.test", "secret");
        Assert.Equal(new AccountInfo("u1", "ala@example.test"), info);
        var request = server.Requests.Single();
        Assert.Equal(("POST", "/auth/v1/token?grant_type=password"), (request.Method, request.Target));
        Assert.Equal("ala@example.test", request.Body!.Value.GetProperty("email").GetString());
        Assert.Equal(FakeAccountServer.Config.publishableKey, request.ApiKey);
        var stored = store.Json!.Value;
        Assert.Equal("a1", stored.GetProperty("access_token").GetString());
        Assert.Equal("u1", stored.GetProperty("user_id").GetString());
        Assert.Equal(Now + 3600, stored.GetProperty("expires_at").GetUInt64());
    }

    [Fact]
    public async Task FailedSignInEndsSignedOutWithNothingStored()
    {
        var (store, server) = (new MemoryTokenStore(), new FakeAccountServer());
        var auth = Auth(store, server);
        await auth.SignInAsync("ala@example.test", "secret");
        // After a successful sign-in, a refused password must still leave the store empty rather
        // than keep the earlier session.
        Assert.Equal(AccountFailure.Kind.Credentials, await Failure(() => auth.SignInAsync("ala@example.test", "wrong")));
        Assert.Null(store.Load());
        server.Answer = _ => (null, 503);
        // A 503 answer is reported as a network failure, not as bad credentials.
        Assert.Equal(AccountFailure.Kind.Network, await Failure(() => auth.SignInAsync("ala@example.test", "secret")));
        // A 200 answer with expires_in 0 is rejected as a bad response even though the tokens are
        // present.
        server.Answer = _ => (new { access_token = "a", refresh_token = "r", expires_in = 0, user = new { id = "u1" } }, 200);
        Assert.Equal(AccountFailure.Kind.Response, await Failure(() => auth.SignInAsync("ala@example.test", "secret")));
        // An empty email fails as a credentials failure.
        Assert.Equal(AccountFailure.Kind.Credentials, await Failure(() => auth.SignInAsync("", "secret")));
        Assert.Null(store.Load());
        // With nothing stored, there is no offline subject either.
        Assert.Null(await auth.OfflineSubjectAsync());
    }

    [Fact]
    public async Task RestoredSessionIsRefreshedOnceThenNearExpiry()
    {
        var (store, server) = (new MemoryTokenStore(), new FakeAccountServer());
        await Auth(store, server).SignInAsync("ala@example.test", "secret");
        var now = Now;
        var restored = Auth(store, server, () => now);
        // The first restore refreshes with r1 and stores a2; the second call in the same instant
        // must not send another refresh, so Single below finds exactly one.
        Assert.Equal("u1", (await restored.RestoreOrRefreshAsync())!.UserID);
        Assert.Equal("u1", (await restored.RestoreOrRefreshAsync())!.UserID);
        var refresh = server.Requests.Single(r => r.Target == "/auth/v1/token?grant_type=refresh_token");
        Assert.Equal("r1", refresh.Body!.Value.GetProperty("refresh_token").GetString());
        Assert.Equal("a2", store.Json!.Value.GetProperty("access_token").GetString());
        // Moving to Now + 3400 puts the refreshed session 200 before its expiry, which is close
        // enough to trigger a second refresh.
        now += 3600 - 200;
        await restored.RestoreOrRefreshAsync();
        Assert.Equal(2, server.Requests.Count(r => r.Target == "/auth/v1/token?grant_type=refresh_token"));
    }

    [Fact]
    public async Task RefusedRefreshOrAnotherUsersSessionSignsOut()
    {
        var (store, server) = (new MemoryTokenStore(), new FakeAccountServer());
        await Auth(store, server).SignInAsync("ala@example.test", "secret");
        server.Answer = _ => (new { error = "invalid_grant" }, 401);
        var restored = Auth(store, server);
        // An invalid_grant refusal signs out: the failure is Credentials and the store is cleared.
        Assert.Equal(AccountFailure.Kind.Credentials, await Failure(restored.RestoreOrRefreshAsync));
        Assert.Null(store.Load());
        var count = server.Requests.Count;
        // Once signed out, restore returns null without contacting the server, so the request
        // count is unchanged.
        Assert.Null(await restored.RestoreOrRefreshAsync());
        Assert.Equal(count, server.Requests.Count);
        server.Answer = FakeAccountServer.Standard;
        await Auth(store, server).SignInAsync("ala@example.test", "secret");
        server.Answer = _ => (FakeAccountServer.Session("a9", "r9", user: "u2"), 200);
        // A refresh that returns a session for a different user (u2) is a response failure and
        // also clears the store.
        Assert.Equal(AccountFailure.Kind.Response, await Failure(Auth(store, server).RestoreOrRefreshAsync));
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task SignOutClearsTheStoreEvenWhenTheServerFails()
    {
        var (store, server) = (new MemoryTokenStore(), new FakeAccountServer());
        var auth = Auth(store, server);
        await auth.SignInAsync("ala@example.test", "secret");
        server.Answer = _ => (null, 500);
        // The server's logout error is still reported, but only after the local session was
        // removed.
        Assert.Equal(AccountFailure.Kind.SignOutRemote, await Failure(auth.SignOutAsync));
        var logout = server.Requests[^1];
        // Logout uses the local scope and is authorised with the access token a1 from sign-in.
        Assert.Equal(("/auth/v1/logout?scope=local", "a1"), (logout.Target, logout.Bearer));
        Assert.Null(store.Load());
        Assert.Null(await auth.RestoreOrRefreshAsync());
    }

    [Fact]
    public async Task BackendCallsOnlyListedPathsForTheSignedInUser()
    {
        var (store, server) = (new MemoryTokenStore(), new FakeAccountServer());
        var now = Now;
        var auth = Auth(store, server, () => now);
        await auth.SignInAsync("ala@example.test", "secret");
        // Backend calls are mapped to /functions/v1/ with the current access token as bearer.
        var status = await auth.BackendAsync("billing/status", "GET", null!, "u1");
        Assert.Contains("subscriptions", Encoding.UTF8.GetString(status));
        var request = server.Requests[^1];
        Assert.Equal(("GET", "/functions/v1/billing/status", "a1"), (request.Method, request.Target, request.Bearer));
        var count = server.Requests.Count;
        // An unlisted path, a different user ID, and an expired session each fail as Credentials
        // before any request is sent, which the count check at the end confirms.
        Assert.Equal(AccountFailure.Kind.Credentials, await Failure(() => auth.BackendAsync("admin/users", "GET", null!, "u1")));
        Assert.Equal(AccountFailure.Kind.Credentials, await Failure(() => auth.BackendAsync("billing/status", "GET", null!, "u2")));
        // Now + 3600 equals the stored expiry, so the session counts as expired here.
        now += 3600;
        Assert.Equal(AccountFailure.Kind.Credentials, await Failure(() => auth.BackendAsync("billing/status", "GET", null!, "u1")));
        Assert.Equal(count, server.Requests.Count);
    }

    [Fact]
    public void BrowserCallbackAcceptsOnlyTheExpectedRequest()
    {
        var code = Guid.NewGuid().ToString("D");
        // Builds a raw HTTP/1.1 request text ending in the blank line; the host header defaults to
        // the loopback address and port.
        static string Request(string target, string host = "Host: 127.0.0.1:49178") => $"GET {target} HTTP/1.1\r\n{host}\r\nAccept: */*\r\n\r\n";
        var good = Request($"/gcmesh/login/?attempt=try-1&code={code}&v=owner.v1");
        Assert.Equal((code, "owner.v1"), TelroZoAuth.DesktopCallbackCode(good, "try-1"));
        // The code need not be a GUID, since letters, digits, underscore and hyphen are accepted.
        Assert.Equal(("email_AbC-_9", "ok"), TelroZoAuth.DesktopCallbackCode(Request("/gcmesh/login/?attempt=try-1&code=email_AbC-_9&v=ok"), "try-1"));
        // Each variant must be rejected: a different host name, a second Host header, another
        // attempt, a repeated v, a code that is not accepted, a v with a space, and a request cut
        // before its final CRLF.
        Assert.All(new[]
        {
            Request($"/gcmesh/login/?attempt=try-1&code={code}&v=owner.v1", "Host: localhost:49178"),
            Request($"/gcmesh/login/?attempt=try-1&code={code}&v=owner.v1", "Host: 127.0.0.1:49178\r\nHost: evil.example"),
            Request($"/gcmesh/login/?attempt=try-2&code={code}&v=owner.v1"),
            Request($"/gcmesh/login/?attempt=try-1&code={code}&v=owner.v1&v=again"),
            Request("/gcmesh/login/?attempt=try-1&code=not-a-code&v=owner.v1"),
            Request($"/gcmesh/login/?attempt=try-1&code={code}&v=bad value"),
            good[..^2],
        }, request => Assert.Null(TelroZoAuth.DesktopCallbackCode(request, "try-1")));
    }
}
