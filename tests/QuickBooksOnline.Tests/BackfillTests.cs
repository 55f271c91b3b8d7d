/*
 * Runs the plug-in's back-fill admin routes over 120 seeded invoices, more than one page, and
 * checks the processed, synced and complete values each run reports. SeededAsync connects, maps
 * and puts every invoice at the clock's start, then advances the fake clock ten minutes, so each
 * run comes after the documents last changed.
 */
using System.Net;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Endpoints;
using Microsoft.Extensions.Time.Testing;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Tests;

public sealed class BackfillTests
{
    /// <summary>More than the 100 the back-fill reads a page.</summary>
    private const int Invoices = 120;

    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero));

    [Fact]
    public async Task BackfillSyncsEveryPageThenOnlyWhatChangedUntilAskedForAll()
    {
        using var host = await SeededAsync();

        var first = await RunAsync(host, "/backfill");
        var view = Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/backfill"));
        _clock.Advance(TimeSpan.FromMinutes(10));
        host.Panel.Put(Harness.Invoice(7, version: 2, amount: 45m), _clock.GetUtcNow());
        var later = await RunAsync(host, "/backfill");
        var full = await RunAsync(host, "/backfill/full");

        Assert.Equal((Invoices, Invoices, true), Counts(first));
        // The run was at Start+10, yet completedUpTo reads Start+5, five minutes earlier.
        Assert.Equal(_clock.Start + TimeSpan.FromMinutes(5), view["completedUpTo"]!.GetValue<DateTimeOffset>());
        Assert.Equal(_clock.Start + TimeSpan.FromMinutes(10), view["lastRunAt"]!.GetValue<DateTimeOffset>());
        Assert.False(view["inProgress"]!.GetValue<bool>());
        // Invoice 7 changed at Start+20, so the next plain run syncs just that one. The full run
        // syncs all 120 again, and the company still holds 120 invoices, not 121.
        Assert.Equal((1, 1, true), Counts(later));
        Assert.Equal((Invoices, Invoices, true), Counts(full));
        Assert.Equal(Invoices, host.Count("Invoice"));
    }

    [Fact]
    public async Task ARunStoppedByAPendingInvoiceResumesAtItsPage()
    {
        using var host = await SeededAsync();
        var down = true;
        // While down is set, any request whose query carries HP-110 gets a 503; other requests get
        // no canned reply.
        host.Intercept = request => down && request.RequestUri!.Query.Contains("HP-110") ? Harness.Fault(HttpStatusCode.ServiceUnavailable) : null;

        var stopped = await RunAsync(host, "/backfill");
        var view = Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/backfill"));
        down = false;
        var resumed = await RunAsync(host, "/backfill");

        // The first run stops on that invoice after syncing 109 of the 110 it processed. The
        // resumed run processes 20, which is 120 less the first page of 100.
        Assert.Equal((110, 109, false), Counts(stopped));
        Assert.Equal("vendor_unavailable", stopped["error"]!.GetValue<string>());
        Assert.True(view["inProgress"]!.GetValue<bool>());
        Assert.Equal((Invoices - 100, Invoices - 100, true), Counts(resumed));
    }

    private async Task<Harness> SeededAsync()
    {
        var host = new Harness(clock: _clock);
        await host.ConnectAsync();
        await host.MapAsync();
        for (var id = 1; id <= Invoices; id++)
        {
            host.Panel.Put(Harness.Invoice(id), _clock.GetUtcNow());
        }

        _clock.Advance(TimeSpan.FromMinutes(10));
        return host;
    }

    private static async Task<JsonNode> RunAsync(Harness host, string route)
    {
        var reply = await host.AdminAsync(PluginRouteMethod.Post, route);
        Assert.Equal(200, reply.Status);
        return Harness.Json(reply);
    }

    private static (int, int, bool) Counts(JsonNode report) =>
        (report["processed"]!.GetValue<int>(), report["synced"]!.GetValue<int>(), report["complete"]!.GetValue<bool>());
}
