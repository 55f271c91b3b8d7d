using System;
using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// One mirrored invoice's local row. Payment / refund id -&gt; QBO-id maps, so each
/// line syncs exactly once by id while the invoice-level values track the last
/// synced state.
/// </summary>
public sealed record InvoiceSyncRecord
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InvoiceSyncRecord"/> class.
    /// </summary>
    public InvoiceSyncRecord()
    {
        // The constructor starts both maps empty, so a row built with just the required properties
        // can go straight into WithPayment or WithRefund. Copying a null map there would throw
        // ArgumentNullException. An initializer that sets Payments or Refunds explicitly replaces
        // this default. A with-expression does not run this constructor: the copy shares the same
        // map instance until WithPayment or WithRefund swaps in a fresh Dictionary.
        Payments = new Dictionary<int, string>();
        // The With methods write through the indexer, so pushing an id that is already mapped
        // replaces its QBO id rather than throwing. Every other entry is carried over unchanged,
        // and the map held by the earlier record is never touched, so older snapshots of the row
        // still see their own payments and refunds.
        Refunds = new Dictionary<int, string>();
    }


    /// <summary>
    /// The local client this invoice belongs to.
    /// </summary>
    public required int ClientId { get; init; }

    /// <summary>
    /// The local invoice id the row mirrors.
    /// </summary>
    public required int InvoiceId { get; init; }

    /// <summary>
    /// Where the row's mirroring stands.
    /// </summary>
    public required SyncState State { get; init; }

    /// <summary>
    /// The document version last reported; an older one reported later is ignored.
    /// </summary>
    public long Version { get; init; } = 1L;

    /// <summary>
    /// The panel's invoice number, or null when blank.
    /// </summary>
    public string? Number { get; init; }

    /// <summary>
    /// The invoice total at last sync (decimal).
    /// </summary>
    public decimal Total { get; init; }

    /// <summary>
    /// ISO currency code, or null if unset.
    /// </summary>
    public string? Currency { get; init; }

    /// <summary>
    /// Local status, e.g. Paid (empty when unset).
    /// </summary>
    public string PanelStatus { get; init; } = "";

    /// <summary>
    /// The QBO Invoice.Id once created, or null until first push.
    /// </summary>
    public string? QboInvoiceId { get; init; }

    /// <summary>
    /// SHA-256 of the synced snapshot; lets a re-run distinguish "nothing to
    /// do" (same facts re-arriving) from a local edit worth re-pushing.
    /// </summary>
    public string? SyncedFingerprint { get; init; }

    /// <summary>
    /// Local payment id -> QBO Payment id; each local payment maps to
    /// exactly one QBO Payment.
    /// </summary>
    public IReadOnlyDictionary<int, string> Payments { get; init; }

    /// <summary>
    /// Local refund id -> QBO RefundReceipt id; each local refund maps to
    /// exactly one QBO refund receipt.
    /// </summary>
    public IReadOnlyDictionary<int, string> Refunds { get; init; }

    /// <summary>
    /// True once the void push has applied; a re-sent void never fires twice.
    /// </summary>
    public bool Voided { get; init; }

    /// <summary>
    /// The code of the last problem, from QBO or from a rule of the sync.
    /// </summary>
    public string? LastError { get; init; }

    /// <summary>
    /// Push attempts to date, retries included.
    /// </summary>
    public int Attempts { get; init; }

    /// <summary>
    /// Wall-clock UTC of the most recent attempt (success or failure), or
    /// null when unset.
    /// </summary>
    public DateTimeOffset? LastAttemptAt { get; init; }

    /// <summary>
    /// Wall-clock UTC of the most recent successful sync, or null when never
    /// synced.
    /// </summary>
    public DateTimeOffset? SyncedAt { get; init; }

    /// <summary>
    /// Returns a copy of this record with the passed payment id -&gt; QBO id
    /// mapped in, leaving the original unchanged.
    /// </summary>
    public InvoiceSyncRecord WithPayment(
        int paymentId,
        string qboPaymentId
    ) =>
        this with
        {
            Payments = new Dictionary<int, string>(Payments) { [paymentId] = qboPaymentId },
        };

    /// <summary>
    /// Returns a copy of this record with the passed refund id -&gt; QBO id
    /// mapped in, leaving the original unchanged.
    /// </summary>
    public InvoiceSyncRecord WithRefund(
        int refundId,
        string qboRefundId
    ) =>
        this with
        {
            Refunds = new Dictionary<int, string>(Refunds) { [refundId] = qboRefundId },
        };
}
