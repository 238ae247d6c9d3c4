/*
 * Drives Controller, the app's layer over the backend, against one shared in-process backend stub
 * from Get(), and checks the outcome in three places: Snap snapshots of the controller, prefs
 * saved through Store, and the stub's own tables (Sessions, Links, Checkouts, ProxySessions,
 * Newsletter). Tests that change shared stub state, such as LinkLifetime or a suspension, put it
 * back before they end. The rest call Api directly: address normalizing, candidate lists, and how
 * replies from a throwaway local server are turned into ApiException.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using static TelviRio.Tests.Stub;

namespace TelviRio.Tests;

/// <summary>The jobs that rest on the backend, through Controller as the app joins it, against the stub.</summary>
public class AccountTests
{
    [Fact]
    public async Task ServerAddressIsProbedSavedAndReset()
    {
        var s = await Get();
        var c = await Fresh();
        var api = Snap(c)["api"]!;
        Assert.Equal("ok", (string?)api["msgKind"]);
        Assert.Equal(s.ApiBase, (string?)api["full"]);
        // The stub lists three locations, so a fresh controller has fetched the list from the
        // probed address, and the address was also saved to prefs.
        Assert.Equal(3, Snap(c)["servers"]!.AsArray().Count);
        Assert.Equal(s.ApiBase, Store.LoadPrefs().Api);

        // Nothing is expected to listen on loopback port 1, so the probe fails and the controller
        // reports it. An empty address then falls back to Api.DefaultBase.
        await c.SetServer("http://127.0.0.1:1");
        Assert.StartsWith("No TelviRio server answered there.", (string?)Snap(c)["api"]!["msg"]);
        await c.SetServer("");
        Assert.Equal(Api.DefaultBase, (string?)Snap(c)["api"]!["full"]);
    }

    [Fact]
    public async Task PasswordSignInAndSignOut()
    {
        var s = await Get();
        // The account is put straight into the shared stub, not made through a page.
        s.AddAccount("pw@example.org", "right");
        var c = await Fresh();
        // The stub's /login never sends this text, so the app refuses the empty password itself.
        await c.Login("pw@example.org", "");
        Assert.Equal("Enter your email and password.", (string?)Snap(c)["loginMsg"]);
        await c.Login("pw@example.org", "wrong");
        Assert.Equal("That email and password don't match an account.", (string?)Snap(c)["loginMsg"]);
        // The padded email still signs in.
        await c.Login(" pw@example.org ", "right");
        Assert.True(c.SignedIn);
        Assert.Equal("free", (string?)Snap(c)["account"]!["plan"]);
        // Sessions maps bearer tokens to emails, so signing in left exactly one token for this
        // account.
        Assert.Single(s.Sessions, kv => kv.Value == "pw@example.org");

        await c.SignOut();
        Assert.False(c.SignedIn);
        Assert.DoesNotContain(s.Sessions, kv => kv.Value == "pw@example.org");
        // A new controller also starts signed out, so the sign-out is kept in saved state too.
        Assert.False(new Controller().SignedIn);
    }

    [Fact]
    public async Task BrowserLinkCreatesAnAccountCancelsAndExpires()
    {
        var s = await Get();
        var c = await Fresh();
        var signup = c.SignIn(true);
        await Until(() => (bool)Snap(c)["waitingPortal"]!);
        // What the page does when the person fills it in.
        var link = s.Links.Values.Single();
        // Posting signup=1 makes the account and stamps the link with its email, so the app's next
        // poll gets "ready" and a token.
        var page = await Http.PostAsync($"{s.Url}/v1/link/{link.Id}", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["email"] = "linked@example.org", ["password"] = "pw", ["signup"] = "1" }));
        Assert.Contains("signed in</h1>", await page.Content.ReadAsStringAsync());
        await signup;
        Assert.True(c.SignedIn);
        Assert.Equal("linked@example.org", (string?)Snap(c)["email"]);

        await c.SignOut();
        var cancelled = c.SignIn(false);
        await Until(() => (bool)Snap(c)["waitingPortal"]!);
        c.CancelSignIn();
        await cancelled;
        Assert.False(c.SignedIn);

        // With a zero lifetime a link expires as soon as it is made, so the first poll gets the
        // stub's 410. The finally restores ten minutes for the other tests that share the stub.
        s.LinkLifetime = TimeSpan.Zero;
        try { await c.SignIn(false); }
        finally { s.LinkLifetime = TimeSpan.FromMinutes(10); }
        Assert.Equal("That sign-in link expired — start again.", (string?)Snap(c)["error"]);
        Assert.False((bool)Snap(c)["waitingPortal"]!);
    }

    [Fact]
    public async Task LocationsAccountUsageAndPlans()
    {
        var (c, email) = await SignedIn();
        await c.ChooseServer("loop-free", false);
        Assert.Equal("loop-free", (string?)Snap(c)["serverId"]);
        Assert.Equal("loop-free", Store.LoadPrefs().ServerId);
        // An unknown location id leaves the chosen one as it was.
        await c.ChooseServer("no-such-place", false);
        Assert.Equal("loop-free", (string?)Snap(c)["serverId"]);

        await Task.WhenAll(c.RefreshAccount(), c.RefreshUsage(), c.RefreshPlans());
        var snap = Snap(c);
        Assert.Equal(email, (string?)snap["account"]!["email"]);
        Assert.Single(snap["days"]!.AsArray());
        // Plan ids come from the stub's plan list, in the order it gives them.
        Assert.Equal(["monthly", "yearly"], snap["plans"]!.AsArray().Select(p => (string?)p!["id"]));
    }

    [Fact]
    public async Task RemovingADeviceSubscribingAndTheAccountPages()
    {
        var s = await Get();
        var (c, email) = await SignedIn();
        var toasts = new List<string>();
        c.Toast += (m, _) => toasts.Add(m);
        // The device is registered on the stub for this account, so the account view holds only
        // this one until it is revoked.
        var other = s.Register(email, "Other PC", Curve25519.NewKeyPair().pub, "loop-free");
        await c.RefreshAccount();
        Assert.Single(Snap(c)["account"]!["devices"]!.AsArray());
        await c.RevokeDevice(other.Id);
        Assert.Contains("Device removed.", toasts);
        Assert.Empty(Snap(c)["account"]!["devices"]!.AsArray());

        await c.Checkout("monthly");
        Assert.Contains(toasts, t => t.StartsWith("The checkout opened"));
        var checkout = s.Checkouts.Values.Single(x => x.Email == email);
        Assert.Contains("takes no payment", await Http.GetStringAsync($"{s.Url}/v1/checkout/{checkout.Id}"));
        // The stub's checkout page takes no payment, so the plan is still free.
        await c.RefreshAccount();
        Assert.Equal("free", (string?)Snap(c)["account"]!["plan"]);
        // "gold" isn't in the stub's plans, so /subscribe answers 404 and the app shows the
        // message as its error.
        await c.Checkout("gold");
        Assert.Equal("That plan doesn't exist.", (string?)Snap(c)["error"]);

        Assert.Equal(s.Url + "/v1", new Api(s.ApiBase).Portal);
        // The stub's sign-in page ignores the query and serves its form.
        Assert.Contains("<form", await Http.GetStringAsync(new Api(s.ApiBase).Portal + "/signin?app=vpn-extension"));
    }

    [Fact]
    public async Task NewsletterAndTheFeedCachedAcrossARestart()
    {
        var s = await Get();
        var c = await Fresh();
        // The first feed load must finish before the newsletter toasts are counted.
        await Until(() => Snap(c)["feed"] is JsonObject);
        var toasts = new List<(string, string)>();
        c.Toast += (m, k) => toasts.Add((m, k));
        await c.Newsletter("news@example.org");
        // The stub answers an address it rejects with ok false and a msg, and the app shows that
        // as an "err" toast, not an exception.
        await c.Newsletter("not an address");
        Assert.Equal([("You're on the list.", "ok"), ("That email address doesn't look right.", "err")], toasts);
        Assert.True(s.Newsletter.ContainsKey("news@example.org"));

        var restarted = new Controller();
        // The snapshot is taken right after construction with no await, so the feed comes from
        // what the first controller saved.
        Assert.Equal("welcome", (string?)Snap(restarted)["feed"]!["items"]![0]!["id"]);
    }

    [Fact]
    public void FreeLocationPointsWindowsProxyAtTheLocalProxyAndRestoresIt() => OnUi(async () =>
    {
            var (c, email) = await SignedIn();
            // The system proxy must not point at loopback already, or the asserts below prove
            // nothing.
            Assert.False(SystemProxy.PointsAtLoopback(out _));
            await c.ChooseServer("loop-free", true);
            Assert.Equal("on", c.Conn);
            Assert.True(SystemProxy.PointsAtLoopback(out var server));
            // The proxy address uses the port saved in prefs, not the stub's proxy port.
            Assert.Equal($"127.0.0.1:{Store.LoadPrefs().ProxyPort}", server);
            await Until(() => Snap(c)["proxyStats"] is JsonObject);

            await c.DisconnectAsync();
            Assert.Equal("off", c.Conn);
            Assert.False(SystemProxy.PointsAtLoopback(out _));
            Assert.Null(Store.LoadPrefs().ProxyBackup);
            // Disconnecting ended this account's proxy sessions on the stub.
            Assert.DoesNotContain((await Get()).ProxySessions.Values, p => p.Email == email);
    });

    [Fact]
    public void SuspensionDisconnectsAndAnEndedSessionSignsOut() => OnUi(async () =>
    {
            var s = await Get();
            var (c, email) = await SignedIn();
            await c.ChooseServer("loop-free", true);
            // After the suspension the next account call gets 403 with code key_suspended, which
            // disconnects and restores the system proxy.
            s.Suspend(email, true);
            await c.RefreshAccount();
            Assert.Equal("off", c.Conn);
            Assert.Equal("key_suspended", (string?)Snap(c)["suspended"]!["code"]);
            Assert.False(SystemProxy.PointsAtLoopback(out _));

            s.Suspend(email, false);
            // Removing the account's tokens from the stub makes the next call get 401, which signs
            // the app out and shows the stub's text as a notice.
            foreach (var k in s.Sessions.Where(kv => kv.Value == email)) s.Sessions.TryRemove(k.Key, out _);
            await c.RefreshAccount();
            Assert.False(c.SignedIn);
            Assert.Equal("Your session ended — sign in again.", (string?)Snap(c)["notice"]);
    });

    [Theory]
    [InlineData("127.0.0.1:8780", "http://127.0.0.1:8780/v1/vpn")]
    [InlineData("localhost:9/custom/", "http://localhost:9/custom")]
    [InlineData("10.1.2.3", "http://10.1.2.3/v1/vpn")]
    [InlineData("example.com", "https://api.example.com/v1/vpn")]
    [InlineData("api.example.com", "https://api.example.com/v1/vpn")]
    [InlineData("vpn.example.com/x", "https://vpn.example.com/x")]
    [InlineData("http://example.com", null)]
    [InlineData("http://8.8.8.8", null)]
    [InlineData("ftp://example.com", null)]
    [InlineData("not a url", null)]
    [InlineData("   ", null)]
    public void NormalizeAllowsPlainHttpOnlyNearby(string input, string? expected) => Assert.Equal(expected, Api.Normalize(input));

    [Fact]
    public void CandidatesOfferTheSiteForABareDomain()
    {
        // A bare domain tries the api. host first and then the site itself; an api. host gives
        // only itself, and junk gives nothing.
        Assert.Equal(["https://api.example.com/v1/vpn", "https://example.com/v1/vpn"], Api.Candidates("example.com"));
        Assert.Equal(["https://api.example.com/v1/vpn"], Api.Candidates("api.example.com"));
        Assert.Empty(Api.Candidates("not a url"));
    }

    [Fact]
    public async Task CallTreatsOkFalseAsAFailureAndJunkAsAnEmptyReply()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        // Port 0 lets the system pick a free port; app.Urls gives the bound address once
        // StartAsync returns.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = b.Build();
        app.MapGet("/v1/vpn/plans", () => Results.Text("{\"ok\":false,\"msg\":\"Plans are closed.\",\"reason\":\"maintenance\"}", "application/json"));
        app.MapGet("/v1/vpn/servers", () => Results.Text("<html>oops</html>", "text/html", statusCode: 500));
        await app.StartAsync();
        var api = new Api(app.Urls.First() + "/v1/vpn");
        var e = await Assert.ThrowsAsync<Api.ApiException>(api.Plans);
        // A 200 reply with ok false still throws, with the reply's msg and reason and the HTTP
        // code.
        Assert.Equal((200, "Plans are closed.", "maintenance"), (e.Code, e.Message, e.Reason));
        e = await Assert.ThrowsAsync<Api.ApiException>(api.ServersFast);
        // An HTML body on a 500 carries no message, so the exception gets the generic text with
        // the code.
        Assert.Equal((500, "Request failed (500)."), (e.Code, e.Message));
    }
}
