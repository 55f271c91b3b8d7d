using System.Globalization;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// Mirrors an accepted invoice into QuickBooks Online and follows every later change to it.
/// <para>
/// The hook reports the same invoice again and again: when it is generated, when it is paid,
/// when a payment or refund is typed in, and when it is cancelled. Each payment and refund is
/// booked once, keyed by its panel id.
/// </para>
/// <para>
/// An invoice that holds a Payment cannot be edited or cancelled; the record fails with
/// <c>total_changed_after_payment</c> or <c>cancelled_after_payment</c>. Cancelling an unpaid
/// invoice voids it, and a later reopen of a voided invoice fails with
/// <c>reopened_after_void</c> instead of silently reporting success. Payment reversals are not
/// booked; they leave the record for review.
/// </para>
/// </summary>
public sealed class InvoiceSync
{
    /// <summary>
    /// Passed only when voiding; every other write passes null as the operation.
    /// </summary>
    private const string VoidOperation = "void";

    private readonly QuickBooksSession _session;
    private readonly IQuickBooksApi _api;
    private readonly CustomerSync _customers;
    private readonly MappingStore _mappings;
    private readonly TaxMappingStore _taxMappings;
    private readonly SyncRecordStore _records;
    private readonly InstanceIdentity _instance;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    /// <param name="logger">Receives one line per invoice whose sync stops, naming the error code.</param>
    public InvoiceSync(
        QuickBooksSession session,
        IQuickBooksApi api,
        CustomerSync customers,
        MappingStore mappings,
        TaxMappingStore taxMappings,
        SyncRecordStore records,
        InstanceIdentity instance,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(mappings);
        ArgumentNullException.ThrowIfNull(taxMappings);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _api = api;
        _customers = customers;
        _mappings = mappings;
        _taxMappings = taxMappings;
        _records = records;
        _instance = instance;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Brings one invoice to its state as reported and records the outcome.
    /// <para>
    /// Returns the record it wrote, or the stored record when the reported version is stale.
    /// </para>
    /// </summary>
    public async Task<InvoiceSyncRecord> SyncAsync(BillingDocument document, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (document.Kind is not BillingDocumentKind.Invoice)
        {
            throw new ArgumentException("Only an invoice is synced.", nameof(document));
        }

        var record = await _records.ReadInvoiceAsync(document.DocumentId, ct).ConfigureAwait(false);

        // A document is only ever replaced by one that was generated later. A worker reporting a
        // stale version — or the panel redelivering an older event after a newer one — must not
        // win just by running last, or an edited invoice would point at an older ledger entry.
        if (record is not null && document.Version < record.Version)
        {
            _logger.LogInformation(
                "QuickBooks Online sync of invoice {InvoiceId} ignored a stale version {Version} (kept {KeptVersion})",
                document.DocumentId,
                document.Version,
                record.Version);

            // A stale report writes nothing, so Attempts and LastAttemptAt keep their stored
            // values.
            return record;
        }

        // ClientId and InvoiceId are set only when the invoice is first seen; the update below
        // never changes them.
        var working = record ?? new InvoiceSyncRecord
        {
            ClientId = document.Client.ClientId,
            InvoiceId = document.DocumentId,
            State = SyncState.Pending,
        };

        // Each attempt starts from Pending, so a Failed left by an earlier attempt does not stop this
        // one at the check meant for an edit refused in this same attempt.
        working = working with
        {
            State = SyncState.Pending,
            Version = document.Version,
            Number = document.Number,
            Total = document.Total,
            Currency = document.Currency,
            PanelStatus = StatusWord(document.Status),
            Attempts = (record?.Attempts ?? 0) + 1,
            LastAttemptAt = _timeProvider.GetUtcNow(),
        };

        try
        {
            // Only exceptions that SyncFailure.From recognises become a record state; any other
            // exception leaves this method before the final save.
            working = await RunStepsAsync(document, working, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (SyncFailure.From(exception) is { } failure)
        {
            _logger.LogWarning(
                "QuickBooks Online sync of invoice {InvoiceId} stopped: {ErrorCode}",
                document.DocumentId,
                failure.Code);

            // The steps save their progress as they go, so the failure is applied to the latest of
            // those saves from this attempt, which keeps an entity id or a booked payment.
            var saved = await _records.ReadInvoiceAsync(document.DocumentId, ct).ConfigureAwait(false);
            working = (saved?.Attempts == working.Attempts ? saved : working) with { State = failure.State, LastError = failure.Code };
        }

        // Reached on success and on a recognised failure, so the outcome is always stored,
        // including the error code.
        await _records.SaveInvoiceAsync(working, ct).ConfigureAwait(false);

        return working;
    }

    private async Task<InvoiceSyncRecord> RunStepsAsync(
        BillingDocument document, InvoiceSyncRecord record, CancellationToken ct)
    {
        var instance = await _instance.GetAsync(ct).ConfigureAwait(false);

        // Checked before the void flag, so a repeated cancel report reaches CancelAsync instead of
        // failing as a reopen.
        if (document.Status is BillingDocumentStatus.Cancelled)
        {
            // An invoice never created in QuickBooks Online is skipped without a mapping, customer
            // or tax lookup.
            return record.QboInvoiceId is null
                ? record with { State = SyncState.Skipped, LastError = null }
                : await CancelAsync(instance, document, record, ct).ConfigureAwait(false);
        }

        // A voided invoice reported again with any other status fails without touching QuickBooks
        // Online.
        if (record.Voided)
        {
            return record with { State = SyncState.Failed, LastError = SyncErrors.ReopenedAfterVoid };
        }

        var mapping = await _mappings.FindAsync(document.Currency, ct).ConfigureAwait(false)
            ?? throw new MappingMissingException(SyncErrors.CurrencyNotMapped);

        var taxCodes = TaxCodes.Resolve(document, mapping, await _taxMappings.ListAsync(ct).ConfigureAwait(false));
        var customerId = await _customers
            .EnsureAsync(instance, document.Client, document.Currency, ct)
            .ConfigureAwait(false);

        record = await EnsureInvoiceAsync(instance, customerId, document, mapping, taxCodes, record, ct)
            .ConfigureAwait(false);

        // A refused edit stops here, so no payment or refund is booked against an entity that no
        // longer matches the document.
        if (record.State is SyncState.Failed)
        {
            return record;
        }

        record = await BookPaymentsAsync(instance, customerId, document, mapping, record, ct)
            .ConfigureAwait(false);

        record = await BookRefundsAsync(instance, customerId, document, mapping, record, ct)
            .ConfigureAwait(false);

        var syncedAt = _timeProvider.GetUtcNow();

        // Checked after booking, so the other payments and refunds are still booked and the
        // invoice is only flagged.
        return document.Payments.Any(payment => payment.IsReversal)
            ? record with
            {
                State = SyncState.NeedsReview,
                LastError = SyncErrors.PaymentReversalNotBooked,
                SyncedAt = syncedAt,
            }
            : record with
            {
                State = SyncState.Synced,
                LastError = null,
                SyncedAt = syncedAt,
            };
    }

    private async Task<InvoiceSyncRecord> EnsureInvoiceAsync(
        string instance,
        string customerId,
        BillingDocument document,
        CurrencyMapping mapping,
        IReadOnlyList<string> taxCodes,
        InvoiceSyncRecord record,
        CancellationToken ct)
    {
        // The lookup covers a create that reached QuickBooks Online but whose id was never saved
        // here.
        if (record.QboInvoiceId is null)
        {
            // Created as unpaid; payments are booked as Payment entities right after creation.
            var existing = await FindExistingInvoiceAsync(customerId, document.DocumentId, ct)
                .ConfigureAwait(false);

            var invoiceId = existing ?? await WriteAsync(
                QboEntity.Invoice,
                QboDocuments.NewInvoice(customerId, document, mapping, taxCodes),
                RequestIds.InvoiceCreate(instance, document.DocumentId),
                ct).ConfigureAwait(false);

            record = record with
            {
                QboInvoiceId = invoiceId,
                SyncedFingerprint = QboDocuments.InvoiceFingerprint(document, taxCodes),
            };

            // Saved before any payment is booked, so a later failure still keeps the entity id.
            await _records.SaveInvoiceAsync(record, ct).ConfigureAwait(false);

            return record;
        }

        // The document is rewritten only when its rendering changed — comparing the stored
        // fingerprint to the one a new call would compute.
        var fingerprint = QboDocuments.InvoiceFingerprint(document, taxCodes);
        if (record.SyncedFingerprint == fingerprint)
        {
            return record;
        }

        // Only payments already booked here block the edit.
        if (record.Payments.Count > 0)
        {
            // Editing a document with a payment against it is refused.
            return record with { State = SyncState.Failed, LastError = SyncErrors.TotalChangedAfterPayment };
        }

        // Copied to a local so the lambda captures the id already known to be non-null.
        var qboInvoiceId = record.QboInvoiceId;
        await _session.RunAsync(async session =>
        {
            // Read first so the update carries the entity's current SyncToken; QuickBooks Online
            // rejects an update with a stale one.
            var current = await _api.ReadAsync(session, QboEntity.Invoice, qboInvoiceId, ct)
                .ConfigureAwait(false);

            return await _api.WriteAsync(
                session,
                QboEntity.Invoice,
                QboDocuments.InvoiceUpdate(qboInvoiceId, SyncTokenOf(current), document, mapping, taxCodes),
                RequestIds.InvoiceRevision(instance, document.DocumentId, fingerprint),
                null,
                ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);

        record = record with { SyncedFingerprint = fingerprint };

        await _records.SaveInvoiceAsync(record, ct).ConfigureAwait(false);

        return record;
    }

    private async Task<InvoiceSyncRecord> BookPaymentsAsync(
        string instance,
        string customerId,
        BillingDocument document,
        CurrencyMapping mapping,
        InvoiceSyncRecord record,
        CancellationToken ct)
    {
        // Reversals are not booked here; they leave the invoice for review.
        var pending = document.Payments
            .Where(payment => !payment.IsReversal && !record.Payments.ContainsKey(payment.PaymentId))
            .OrderBy(payment => payment.ReceivedAt)
            .ThenBy(payment => payment.PaymentId);

        foreach (var payment in pending)
        {
            var qboPaymentId = await WriteAsync(
                QboEntity.Payment,
                QboDocuments.Payment(customerId, record.QboInvoiceId!, document, payment, mapping),
                RequestIds.Payment(instance, payment.PaymentId),
                ct).ConfigureAwait(false);

            record = record.WithPayment(payment.PaymentId, qboPaymentId);

            // Saved per payment, not per invoice, so a failure midway resumes where it stopped.
            await _records.SaveInvoiceAsync(record, ct).ConfigureAwait(false);
        }

        return record;
    }

    private async Task<InvoiceSyncRecord> BookRefundsAsync(
        string instance,
        string customerId,
        BillingDocument document,
        CurrencyMapping mapping,
        InvoiceSyncRecord record,
        CancellationToken ct)
    {
        var pending = document.Refunds
            .Where(refund => !record.Refunds.ContainsKey(refund.RefundId))
            .OrderBy(refund => refund.RefundedAt)
            .ThenBy(refund => refund.RefundId);

        foreach (var refund in pending)
        {
            var qboRefundId = await WriteAsync(
                QboEntity.RefundReceipt,
                QboDocuments.Refund(customerId, document, refund, mapping),
                RequestIds.Refund(instance, refund.RefundId),
                ct).ConfigureAwait(false);

            record = record.WithRefund(refund.RefundId, qboRefundId);

            // Saved per refund for the same reason as payments: a failure midway resumes after the
            // last booked refund.
            await _records.SaveInvoiceAsync(record, ct).ConfigureAwait(false);
        }

        return record;
    }

    /// <summary>
    /// Voids an unpaid invoice once. An invoice that holds a payment is not voided; its record
    /// fails with <c>cancelled_after_payment</c>.
    /// </summary>
    private async Task<InvoiceSyncRecord> CancelAsync(
        string instance,
        BillingDocument document,
        InvoiceSyncRecord record,
        CancellationToken ct)
    {
        // Only payments booked here count; a payment that was reported but never booked does not
        // block the void.
        if (record.Payments.Count > 0)
        {
            return record with
            {
                State = SyncState.Failed,
                LastError = SyncErrors.CancelledAfterPayment,
            };
        }

        // An already voided invoice is not written again, but the record is still returned as
        // Synced with a fresh SyncedAt.
        if (!record.Voided && record.QboInvoiceId is { } invoiceId)
        {
            await _session.RunAsync(async session =>
            {
                var current = await _api.ReadAsync(session, QboEntity.Invoice, invoiceId, ct)
                    .ConfigureAwait(false);

                return await _api.WriteAsync(
                    session,
                    QboEntity.Invoice,
                    QboDocuments.Void(invoiceId, SyncTokenOf(current)),
                    RequestIds.InvoiceVoid(instance, document.DocumentId),
                    VoidOperation,
                    ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
        }

        // The void flag is what later makes a reopen fail with reopened_after_void.
        return record with
        {
            Voided = true,
            State = SyncState.Synced,
            LastError = null,
            SyncedAt = _timeProvider.GetUtcNow(),
        };
    }

    /// <summary>
    /// The entity already carries the panel id as its DocNumber, so a retried create finds it
    /// instead of writing a second one.
    /// </summary>
    private async Task<string?> FindExistingInvoiceAsync(string customerId, int invoiceId, CancellationToken ct)
    {
        var query = "select * from Invoice where DocNumber = '" + QboDocuments.InvoiceNumber(invoiceId) + "'";

        var existing = await _session.RunAsync(
            session => _api.QueryOneAsync(session, QboEntity.Invoice, query, ct),
            ct).ConfigureAwait(false);

        if (existing is null)
        {
            return null;
        }

        // Matching by DocNumber alone could adopt an invoice already booked for another client.
        var ownedBy = existing["CustomerRef"]?["value"] is JsonValue reference
                      && reference.TryGetValue<string>(out var customer)
            ? customer
            : null;
        var id = QboFields.Text(existing, QboFields.Id);

        // An entity of another client, or one without a valid id, is ignored, and the caller
        // creates a new invoice.
        return ownedBy == customerId && QuickBooksApi.IsEntityId(id) ? id : null;
    }

    private async Task<string> WriteAsync(QboEntity entity, JsonObject body, string requestId, CancellationToken ct)
    {
        var response = await _session.RunAsync(
            session => _api.WriteAsync(session, entity, body, requestId, null, ct),
            ct).ConfigureAwait(false);

        // A reply without an Id is treated as invalid rather than stored as an empty id.
        return QboFields.Text(response, QboFields.Id) ?? throw new VendorException(VendorFault.InvalidReply);
    }

    private static string SyncTokenOf(JsonObject entity) =>
        QboFields.Text(entity, QboFields.SyncToken) ?? throw new VendorException(VendorFault.InvalidReply);

    /// <summary>
    /// Lowercases only the first character: a name such as AbcDef becomes "abcDef".
    /// </summary>
    private static string StatusWord(BillingDocumentStatus status) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{char.ToLowerInvariant(status.ToString()[0])}{status.ToString()[1..]}");
}
