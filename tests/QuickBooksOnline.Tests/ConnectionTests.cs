/*
 * Exercises the QuickBooks Online connection through Harness and the IntuitServer. It covers
 * consent and return, returns that grant nothing, disconnect with revocation, when the access
 * token is renewed, and losing the connection when renewal is refused. Tests that depend on time
 * use a FakeTimeProvider fixed at one start, and each test builds its own Harness, so they share
 * no state.
 */
using System.Net;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Security;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Tests;

public sealed class ConnectionTests
{
    [Fact]
    public async Task ConsentConnectsTheCompanyOnceAndHealthFollows()
    {
        using var host = new Harness();
        var before = await host.Plugin.GetStatusAsync(CancellationToken.None);

        var back = await host.ConsentAsync(approve: true);
        var connected = await host.ReturnAsync(back);
        var view = Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/connection"));
        var after = await host.Plugin.GetStatusAsync(CancellationToken.None);
        // Coming back a second time with the same address is answered with 400.
        var replay = await host.ReturnAsync(back);

        Assert.Equal((PluginHealth.Failed, "QuickBooks Online is not connected."), (before.Health, before.Message));
        // The return page is plain text, not JSON.
        Assert.Equal((200, "text/plain; charset=utf-8"), (connected.Status, connected.ContentType));
        Assert.StartsWith("QuickBooks Online is connected.", Harness.Text(connected));
        Assert.True(view["connected"]!.GetValue<bool>());
        Assert.Equal(Harness.RealmId, view["realmId"]!.GetValue<string>());
        Assert.Equal(PluginHealth.Operational, after.Health);
        Assert.Equal(400, replay.Status);
    }

    [Fact]
    public async Task ReturnsWithoutAGrantAreReportedAndConnectNothing()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero));
        using var host = new Harness(clock: clock);

        var declined = await host.ReturnAsync(await host.ConsentAsync(approve: false));
        var approved = await host.ConsentAsync(approve: true);
        // Prefixing x to the code makes it one the server never issued; the exchange fails, and
        // the plug-in answers 200 with a message rather than 400.
        var unknownCode = await host.ReturnAsync(new Uri(approved.AbsoluteUri.Replace("code=", "code=x")));
        var late = await host.ConsentAsync(approve: true);
        // Eleven minutes after consent, the return is refused with 400, and nothing is connected.
        clock.Advance(TimeSpan.FromMinutes(11));
        var expired = await host.ReturnAsync(late);

        Assert.Equal(200, declined.Status);
        Assert.StartsWith("Access to QuickBooks Online was not granted.", Harness.Text(declined));
        Assert.Equal(200, unknownCode.Status);
        Assert.StartsWith("QuickBooks Online did not confirm the connection.", Harness.Text(unknownCode));
        Assert.Equal(400, expired.Status);
        Assert.False(Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/connection"))["connected"]!.GetValue<bool>());
    }

    [Fact]
    public async Task DisconnectRevokesTheGrantAndForgetsTheCompany()
    {
        using var host = new Harness();
        await host.ConnectAsync();
        // The stored refresh token is protected with the client secret; unprotecting it here lets
        // the test try it against the server after the disconnect.
        var stored = JsonSerializer.Deserialize<StoredConnection>((await host.Store.GetAsync("connection", CancellationToken.None))!, JsonSerializerOptions.Web)!;
        var refreshToken = new TokenProtector(Harness.ClientSecret).TryUnprotect(stored.RefreshToken)!;

        var reply = await host.AdminAsync(PluginRouteMethod.Post, "/connection/disconnect");

        Assert.Equal(204, reply.Status);
        Assert.False(Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/connection"))["connected"]!.GetValue<bool>());
        // A separate OAuth client over the same transport asks the server directly. Revoke cleared
        // both tokens there, so the old refresh token is rejected with GrantRejected.
        var oauth = new IntuitOAuthClient(new VendorHttp(host.Transport, TimeProvider.System, TimeSpan.FromSeconds(5)), Harness.ClientId,
            Harness.ClientSecret, Harness.Redirect, IntuitEndpoints.Token, IntuitEndpoints.Revoke, TimeProvider.System);
        var refused = await Assert.ThrowsAsync<VendorException>(() => oauth.RefreshAsync(refreshToken, CancellationToken.None));
        Assert.Equal(VendorFault.GrantRejected, refused.Fault);
    }

    [Fact]
    public async Task AccessTokenIsRefreshedFromFiveMinutesBeforeItExpires()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero));
        using var host = new Harness(clock: clock);
        await host.ConnectAsync();
        await host.MapAsync();
        var reconnectBy = await ReconnectByAsync(host);

        // The token lasts an hour: at 54 minutes it is still used as it is, at 55 it is renewed first.
        clock.Advance(TimeSpan.FromMinutes(54));
        await host.EventAsync(Harness.Invoice(1));
        var unchanged = await ReconnectByAsync(host);
        clock.Advance(TimeSpan.FromMinutes(1));
        await host.EventAsync(Harness.Invoice(2));

        Assert.Equal(reconnectBy, unchanged);
        // The renewal at 55 minutes moved reconnectBy 55 minutes later, while the event at 54
        // minutes left it unchanged.
        Assert.Equal(reconnectBy + TimeSpan.FromMinutes(55), await ReconnectByAsync(host));
        Assert.Equal("synced", (await host.RowAsync(7, 2))["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task RefreshTokenTheVendorRefusesRemovesTheConnection()
    {
        using var host = new Harness();
        await host.ConnectAsync();
        await host.MapAsync();
        // The API refuses the access token, so the session renews it once, and the renewal is refused.
        host.Intercept = request => request.RequestUri!.Host.Contains("quickbooks.api")
            ? Harness.Fault(HttpStatusCode.Unauthorized)
            : request.RequestUri.AbsolutePath.EndsWith("/bearer") ? Harness.Fault(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""") : null;

        // With the API refusing the token and the renewal refused, the event is deferred with
        // not_connected, and the connection view then shows nothing connected.
        var deferred = await Assert.ThrowsAsync<SyncDeferredException>(() => host.EventAsync(Harness.Invoice(1)));

        Assert.Equal("not_connected", deferred.Code);
        Assert.False(Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/connection"))["connected"]!.GetValue<bool>());
    }

    /// <summary>
    /// Reads reconnectBy from the admin connection view.
    /// </summary>
    private static async Task<DateTimeOffset> ReconnectByAsync(Harness host) =>
        Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/connection"))["reconnectBy"]!.GetValue<DateTimeOffset>();
}
