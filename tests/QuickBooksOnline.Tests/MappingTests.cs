/*
 * Checks the admin routes that maintain currency and tax mappings, and the plug-in's not-found
 * answer for any unknown area, method or route. Every call goes through `Harness.AdminAsync` or
 * `CallAsync` on an unconnected host, because these routes need no QuickBooks connection.
 */
using Hostpanel.Sdk.Plugins.Endpoints;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Tests;

public sealed class MappingTests
{
    [Fact]
    public async Task CurrencyMappingsAreSetListedAndRemoved()
    {
        using var host = new Harness();

        // A lowercase currency and a numeric `incomeItemId` are accepted. The list shows them
        // stored as "USD" and "12".
        var set = await host.AdminAsync(PluginRouteMethod.Post, "/mappings", """{"currency":"usd","incomeItemId":12,"depositAccountId":"35"}""");
        Assert.Equal(200, set.Status);
        var items = Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/mappings"))["items"]!.AsArray();
        var mapping = Assert.Single(items)!;
        Assert.Equal("USD", mapping["currency"]!.GetValue<string>());
        Assert.Equal("12", mapping["incomeItemId"]!.GetValue<string>());

        // A zero id is no QuickBooks id, and a mapping with one is refused.
        Assert.Equal(400, (await host.AdminAsync(PluginRouteMethod.Post, "/mappings", """{"currency":"EUR","incomeItemId":0,"depositAccountId":"35"}""")).Status);
        // Removing a currency with no mapping gives 404 with "mapping_not_found", not 204.
        var unmapped = await host.AdminAsync(PluginRouteMethod.Post, "/mappings/remove", """{"currency":"EUR"}""");
        Assert.Equal((404, "mapping_not_found"), (unmapped.Status, Harness.Json(unmapped)["error"]!.GetValue<string>()));
        // Removal matches the currency regardless of case, so "usd" removes the "USD" mapping.
        Assert.Equal(204, (await host.AdminAsync(PluginRouteMethod.Post, "/mappings/remove", """{"currency":"usd"}""")).Status);
        Assert.Empty(Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/mappings"))["items"]!.AsArray());
    }

    [Fact]
    public async Task TaxMappingsAreRemovedOnlyByNameRateAndJurisdictionTogether()
    {
        using var host = new Harness();

        // The rate is sent as text and the jurisdiction in lowercase; the listing shows the
        // jurisdiction stored as "GB".
        var set = await host.AdminAsync(PluginRouteMethod.Post, "/tax-mappings", """{"name":"VAT","rate":"20","jurisdiction":"gb","taxCodeId":"T20"}""");
        Assert.Equal(200, set.Status);
        var mapping = Assert.Single(Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/tax-mappings"))["items"]!.AsArray())!;
        Assert.Equal("GB", mapping["jurisdiction"]!.GetValue<string>());

        // Same name and rate but another jurisdiction does not match.
        var otherPlace = await host.AdminAsync(PluginRouteMethod.Post, "/tax-mappings/remove", """{"name":"VAT","rate":20,"jurisdiction":"IE"}""");
        Assert.Equal((404, "tax_mapping_not_found"), (otherPlace.Status, Harness.Json(otherPlace)["error"]!.GetValue<string>()));
        // Same name and jurisdiction but a rate of 5 instead of 20 does not match.
        Assert.Equal(404, (await host.AdminAsync(PluginRouteMethod.Post, "/tax-mappings/remove", """{"name":"VAT","rate":5,"jurisdiction":"GB"}""")).Status);
        // A lowercase name and the number 20.0 still match the stored "VAT" at rate "20", so names
        // compare regardless of case and rates compare by value.
        Assert.Equal(204, (await host.AdminAsync(PluginRouteMethod.Post, "/tax-mappings/remove", """{"name":"vat","rate":20.0,"jurisdiction":"GB"}""")).Status);
        Assert.Empty(Harness.Json(await host.AdminAsync(PluginRouteMethod.Get, "/tax-mappings"))["items"]!.AsArray());
    }

    /// <summary>
    /// The cases cover an unknown route, a known route with the wrong method, a known route in the
    /// wrong area, and the public webhook asked for in the admin area.
    /// </summary>
    [Theory]
    [InlineData(PluginArea.Admin, PluginRouteMethod.Get, "/nowhere")]
    [InlineData(PluginArea.Admin, PluginRouteMethod.Get, "/mappings/remove")]
    [InlineData(PluginArea.Public, PluginRouteMethod.Get, "/mappings")]
    [InlineData(PluginArea.Admin, PluginRouteMethod.Post, "/webhooks")]
    public async Task AnyOtherAreaMethodOrRouteIsNotFound(PluginArea area, PluginRouteMethod method, string route)
    {
        using var host = new Harness();

        // A body of "{}" is sent so the refusal cannot come from a missing body.
        var reply = await host.CallAsync(area, method, route, "{}");

        Assert.Equal((404, "route_not_found"), (reply.Status, Harness.Json(reply)["error"]!.GetValue<string>()));
    }
}
