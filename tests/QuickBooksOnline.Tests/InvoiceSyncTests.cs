/*
 * Checks how billing document events turn into QuickBooks records and into the per-invoice state
 * the admin sees. Each test connects and maps a host, sends document versions through
 * `EventAsync`, and optionally faults chosen vendor paths through `Intercept`. It then compares
 * `Intuit.Books()` with the admin row's state and last error. Deferred outcomes surface as a
 * thrown `SyncDeferredException`, while failures are stored on the row.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Tests;

public sealed class InvoiceSyncTests
{
    [Fact]
    public async Task InvoiceEventMirrorsCustomerInvoicePaymentAndRefundOnce()
    {
        using var host = await ConnectedAsync();
        // One 40 USD invoice carries a 40 payment and a 40 refund, so each of customer, invoice,
        // payment and refund receipt is needed once.
        var invoice = Harness.Invoice(5, status: BillingDocumentStatus.Refunded) with
        {
            Payments = [Harness.Payment(50)],
            Refunds = [new BillingRefund(60, 40m, new DateTimeOffset(2026, 11, 4, 9, 0, 0, TimeSpan.Zero))],
        };

        await host.EventAsync(invoice);
        // The identical event is sent twice. The counts of one below show the second send adds
        // nothing.
        await host.EventAsync(invoice);

        Assert.Equal([1, 1, 1, 1], new[] { "Customer", "Invoice", "Payment", "RefundReceipt" }.Select(host.Count));
        var books = host.Intuit.Books();
        // The panel number "5" is written with an "HP-" prefix.
        Assert.Equal("HP-5", books["Invoice"]![0]!["DocNumber"]!.GetValue<string>());
        // The 40 payment clears the 40 total, leaving a balance of 0.
        Assert.Equal(0m, books["Invoice"]![0]!["Balance"]!.GetValue<decimal>());
        Assert.Equal("synced", (await host.RowAsync(7, 5))["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task LaterVersionsUpdateTheInvoiceAndItsCustomerThenVoidIt()
    {
        using var host = await ConnectedAsync();
        await host.EventAsync(Harness.Invoice(5));

        // Version 2 raises the total to 55 and changes the client's email, so both invoice and
        // customer must be updated in place.
        var edited = Harness.Invoice(5, version: 2, amount: 55m);
        await host.EventAsync(edited with { Client = edited.Client with { Email = "new@example.test" } });
        // Snapshot taken before the cancel, so the update can be checked apart from the void.
        var updated = host.Intuit.Books();
        // A cancelled version voids the existing invoice rather than deleting it.
        await host.EventAsync(Harness.Invoice(5, version: 3, status: BillingDocumentStatus.Cancelled));
        // Version 1 is older than the stored version 3. `afterStale` shows it is ignored, with no
        // error recorded.
        await host.EventAsync(Harness.Invoice(5, version: 1));
        var afterStale = await StateAsync(host, 5);
        // An unpaid version after the void cannot reopen it, so the row fails with
        // "reopened_after_void".
        await host.EventAsync(Harness.Invoice(5, version: 4));

        // A `SyncToken` of "1" shows exactly one update was applied on top of the created invoice.
        Assert.Equal((55m, "1"), (updated["Invoice"]![0]!["TotalAmt"]!.GetValue<decimal>(), updated["Invoice"]![0]!["SyncToken"]!.GetValue<string>()));
        Assert.Equal("new@example.test", updated["Customer"]![0]!["PrimaryEmailAddr"]!["Address"]!.GetValue<string>());
        var voided = host.Intuit.Books()["Invoice"]![0]!;
        Assert.Equal(("Voided", 0m), (voided["PrivateNote"]!.GetValue<string>(), voided["TotalAmt"]!.GetValue<decimal>()));
        Assert.Equal(("synced", null), afterStale);
        Assert.Equal(("failed", "reopened_after_void"), await StateAsync(host, 5));
        Assert.Equal(1, host.Count("Invoice"));
    }

    [Fact]
    public async Task FailuresAreKeptOnTheRecord()
    {
        using var host = await ConnectedAsync();
        await host.EventAsync(Harness.Invoice(1) with { Payments = [Harness.Payment(10)] });

        // The total moves from 40 to 55 after a payment was booked. That is refused and recorded
        // as failed.
        await host.EventAsync(Harness.Invoice(1, version: 2, amount: 55m) with { Payments = [Harness.Payment(10)] });
        // EUR has no mapping, so the row needs mapping instead of failing.
        await host.EventAsync(Harness.Invoice(2, currency: "EUR"));
        // Payment 30 is booked, and reversal 31 is left for review. Added to invoice 1's payment,
        // that makes the two payments counted below.
        await host.EventAsync(Harness.Invoice(3) with { Payments = [Harness.Payment(30), Harness.Payment(31, reversal: true)] });

        Assert.Equal(("failed", "total_changed_after_payment"), await StateAsync(host, 1));
        Assert.Equal(("needsMapping", "currency_not_mapped"), await StateAsync(host, 2));
        Assert.Equal(("needsReview", "payment_reversal_not_booked"), await StateAsync(host, 3));
        // The reversal is left for review; the payments before and beside it are booked.
        Assert.Equal(2, host.Count("Payment"));
    }

    [Fact]
    public async Task AVendorWaitOrNoConnectionIsDeferredAndOtherKindsAreIgnored()
    {
        using var host = new Harness();
        await host.MapAsync();

        // Before connecting, the event is deferred with "not_connected" rather than recorded as
        // failed.
        var notConnected = await Assert.ThrowsAsync<SyncDeferredException>(() => host.EventAsync(Harness.Invoice(1)));
        // A quote is ignored without throwing, and no row is added for it.
        await host.EventAsync(Harness.Invoice(2) with { Kind = BillingDocumentKind.Quote });
        await host.ConnectAsync();
        // Every vendor request now answers 503, which becomes a "vendor_unavailable" deferral.
        host.Intercept = _ => Harness.Fault(HttpStatusCode.ServiceUnavailable);
        var vendorDown = await Assert.ThrowsAsync<SyncDeferredException>(() => host.EventAsync(Harness.Invoice(1)));

        Assert.Equal(("not_connected", "vendor_unavailable"), (notConnected.Code, vendorDown.Code));
        // Only one row exists for client 7, so the ignored quote left none.
        Assert.Single(await host.RowsAsync(7));
    }

    [Fact]
    public async Task AFailureKeepsTheProgressSavedBeforeIt()
    {
        using var host = await ConnectedAsync();
        var down = true;
        // Only requests whose path ends "/payment" fail while `down` is true, so the customer and
        // invoice are created first.
        host.Intercept = request => down && request.RequestUri!.AbsolutePath.EndsWith("/payment") ? Harness.Fault(HttpStatusCode.ServiceUnavailable) : null;
        await Assert.ThrowsAsync<SyncDeferredException>(() => host.EventAsync(Harness.Invoice(5) with { Payments = [Harness.Payment(50)] }));
        // The row is read while the payment is still outstanding, to show the saved invoice id
        // survives the deferral.
        var row = await host.RowAsync(7, 5);
        down = false;

        // The panel then cancels it, unpaid: the invoice already in QuickBooks is voided, not skipped.
        await host.EventAsync(Harness.Invoice(5, version: 2, status: BillingDocumentStatus.Cancelled));

        // The row is still pending but already holds the QuickBooks invoice id, which is why the
        // later cancel can void it.
        Assert.Equal(("pending", "2"), (row["state"]!.GetValue<string>(), row["qboInvoiceId"]!.GetValue<string>()));
        Assert.Equal("Voided", host.Intuit.Books()["Invoice"]![0]!["PrivateNote"]!.GetValue<string>());
        Assert.Equal(1, host.Count("Invoice"));
    }

    [Fact]
    public async Task ARefundRefusedOnceIsBookedOnTheNextAttempt()
    {
        using var host = await ConnectedAsync();
        var refused = true;
        // Refund receipt posts get a 400 fault whose code "6000" appears in the error as
        // "vendor_rejected:6000".
        host.Intercept = request => refused && request.RequestUri!.AbsolutePath.EndsWith("/refundreceipt") ? Harness.Fault(HttpStatusCode.BadRequest) : null;
        // The invoice is put straight into `Panel` with no event, so it is synced only through the
        // admin retry.
        host.Panel.Put(Harness.Invoice(5) with { Refunds = [new BillingRefund(60, 10m, DateTimeOffset.UnixEpoch)] }, DateTimeOffset.UtcNow);
        var first = await RetryAsync(host);
        var failed = await StateAsync(host, 5);
        refused = false;

        var second = await RetryAsync(host);

        // The first retry's reply counts one failure, and the row keeps the vendor code.
        Assert.Equal((1, ("failed", "vendor_rejected:6000")), (Harness.Json(first)["failed"]!.GetValue<int>(), failed));
        Assert.Equal(1, Harness.Json(second)["synced"]!.GetValue<int>());
        Assert.Equal(1, host.Count("RefundReceipt"));
    }

    [Fact]
    public async Task AMalformedInstanceIdIsReplacedOnceAndKept()
    {
        using var host = await ConnectedAsync();
        // A stored instance id that is not 12 lowercase hex characters is replaced on next use.
        await host.Store.SetAsync("instance-id", "not-an-id", CancellationToken.None);

        await host.EventAsync(Harness.Invoice(5));
        var minted = await host.Store.GetAsync("instance-id", CancellationToken.None);
        await host.EventAsync(Harness.Invoice(6));

        Assert.Matches("^[0-9a-f]{12}$", minted);
        // The second event leaves the newly created id unchanged.
        Assert.Equal(minted, await host.Store.GetAsync("instance-id", CancellationToken.None));
    }

    /// <summary>
    /// Hosts built here are connected and mapped to USD, ready for invoice events. The caller
    /// disposes them.
    /// </summary>
    private static async Task<Harness> ConnectedAsync()
    {
        var host = new Harness();
        await host.ConnectAsync();
        await host.MapAsync();
        return host;
    }

    /// <summary>
    /// Always retries invoice 5 of client 7.
    /// </summary>
    private static Task<PluginReply> RetryAsync(Harness host) =>
        host.AdminAsync(PluginRouteMethod.Post, "/clients/{clientId}/retry", """{"invoiceId":5}""", clientId: 7);

    /// <summary>
    /// Reads the row's state and its last error, which is null when the row has none.
    /// </summary>
    private static async Task<(string, string?)> StateAsync(Harness host, int invoiceId)
    {
        var row = await host.RowAsync(7, invoiceId);
        return (row["state"]!.GetValue<string>(), row["lastError"]?.GetValue<string>());
    }
}
