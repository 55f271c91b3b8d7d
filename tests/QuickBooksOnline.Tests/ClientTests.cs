/*
 * Checks the per-client admin routes, sync and retry, over three invoices: 1 and 3 belong to
 * client 7, and 2 belongs to client 8. Each test gets a connected, mapped Harness from
 * SeededAsync. RetryAsync posts to the retry route as client 7, optionally with another object as
 * the billing-documents host.
 */
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Tests;

public sealed class ClientTests
{
    [Fact]
    public async Task SyncingAClientMirrorsItsInvoicesOnlyAndListsThemNewestFirst()
    {
        using var host = await SeededAsync();

        var reply = await host.AdminAsync(PluginRouteMethod.Post, "/clients/{clientId}/sync", clientId: 7);

        Assert.Equal(2, Harness.Json(reply)["synced"]!.GetValue<int>());
        Assert.Equal(2, host.Count("Invoice"));
        var rows = await host.RowsAsync(7);
        // Only client 7's invoices come back, newest first: 3 before 1.
        Assert.Equal([3, 1], rows.Select(row => row!["invoiceId"]!.GetValue<int>()));
        Assert.All(rows, row => Assert.Equal("synced", row!["state"]!.GetValue<string>()));
        Assert.Empty(await host.RowsAsync(8));
    }

    [Fact]
    public async Task RetryingOneInvoiceIsCheckedBeforeItRuns()
    {
        using var host = await SeededAsync();

        // A string id is accepted; invoice 2 belongs to client 8, so client 7 cannot find it; a
        // non-numeric id is a bad request.
        var retried = await RetryAsync(host, """{"invoiceId":"3"}""");
        var otherClients = await RetryAsync(host, """{"invoiceId":2}""");
        var malformed = await RetryAsync(host, """{"invoiceId":"x"}""");
        // Built by hand so that the route's clientId, 7, and the page's clientId, 8, can differ;
        // that call is refused with 403.
        var mismatch = await host.Plugin.HandleAsync(new PluginCall
        {
            Area = PluginArea.Admin, Method = PluginRouteMethod.Post, Route = "/clients/{clientId}/retry",
            RouteValues = new Dictionary<string, string> { ["clientId"] = "7" },
            Context = new Dictionary<string, string> { ["clientId"] = "8" },
            Body = """{"invoiceId":3}"""u8.ToArray(), Host = host.Panel,
        }, CancellationToken.None);
        // An object that is not a billing-documents API gives 501; DeniedDocuments, which refuses
        // access, gives 403.
        var noDocuments = await RetryAsync(host, """{"invoiceId":3}""", new object());
        var denied = await RetryAsync(host, """{"invoiceId":3}""", new DeniedDocuments());

        Assert.Equal(1, Harness.Json(retried)["synced"]!.GetValue<int>());
        // Only the retried invoice 3 has a row for client 7.
        Assert.Single(await host.RowsAsync(7));
        Assert.Equal((404, "invoice_not_found"), Problem(otherClients));
        Assert.Equal((400, "invalid_request"), Problem(malformed));
        Assert.Equal((403, "client_mismatch"), Problem(mismatch));
        Assert.Equal((501, "billing_documents_unavailable"), Problem(noDocuments));
        Assert.Equal((403, "billing_documents_not_allowed"), Problem(denied));
    }

    private static async Task<Harness> SeededAsync()
    {
        var host = new Harness();
        await host.ConnectAsync();
        await host.MapAsync();
        foreach (var (invoice, client) in new[] { (1, 7), (2, 8), (3, 7) })
        {
            host.Panel.Put(Harness.Invoice(invoice, client), DateTimeOffset.UtcNow);
        }

        return host;
    }

    private static Task<PluginReply> RetryAsync(Harness host, string body, object? documents = null) =>
        host.CallAsync(PluginArea.Admin, PluginRouteMethod.Post, "/clients/{clientId}/retry", body, clientId: 7, host: documents);

    private static (int, string) Problem(PluginReply reply) => (reply.Status, Harness.Json(reply)["error"]!.GetValue<string>());

    /// <summary>A panel that has the billing documents but does not grant them to the plug-in.</summary>
    private sealed class DeniedDocuments : IPluginHostBillingDocumentsApi
    {
        /// <summary>
        /// Every query throws PluginHostAccessException, whatever it asks for.
        /// </summary>
        public Task<BillingDocumentPage> GetBillingDocumentsAsync(BillingDocumentQuery query, CancellationToken ct) =>
            throw new PluginHostAccessException();
    }
}
