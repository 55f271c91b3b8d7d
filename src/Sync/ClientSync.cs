using System.Text.Json;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// Settles invoices as their events arrive or when one client is asked for, and describes what one
/// client's invoices have come to.
/// </summary>
public sealed class ClientSync
{
    private static readonly JsonNamingPolicy CamelCase = JsonNamingPolicy.CamelCase;

    /// <summary>Pages one request may walk through the host's invoices.</summary>
    public const int MaxScanPages = 1000;

    private readonly InvoiceSync _invoices;
    private readonly SyncRecordStore _records;
    private readonly ILogger _logger;

    public ClientSync(InvoiceSync invoices, SyncRecordStore records, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(invoices);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(logger);
        _invoices = invoices;
        _records = records;
        _logger = logger;
    }

    /// <summary>
    /// Settles one event's work. An invoice that cannot be settled this moment because of the vendor
    /// is <see cref="SyncDeferredException"/>; everything else becomes a pending record and a log
    /// line, so a definitive failure cannot stall the event queue behind it.
    /// </summary>
    public async Task HandleEventAsync(BillingDocumentEvent billingEvent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(billingEvent);
        ArgumentNullException.ThrowIfNull(billingEvent.Document);
        var document = billingEvent.Document;
        if (document.Kind != BillingDocumentKind.Invoice)
        {
            // Events for other document kinds are consumed and never replayed.
            _logger.LogDebug("QuickBooks Online sync ignored a {Kind} event of document {DocumentId}", document.Kind, document.DocumentId);
            return;
        }
        var record = await _invoices.SyncAsync(document, ct).ConfigureAwait(false);
        // A pending record at a different version does not replay this event. Only a stop at this
        // exact version does.
        if (record.State == SyncState.Pending && record.Version == document.Version)
        {
            // The vendor was the reason this version stopped. Replaying the event is what lets the
            // next attempt run.
            throw new SyncDeferredException(record.LastError ?? SyncErrors.VendorUnavailable);
        }
    }

    /// <summary>Settles one document now, and says what became of it.</summary>
    public Task<InvoiceSyncRecord> SyncDocumentAsync(BillingDocument document, CancellationToken ct) =>
        _invoices.SyncAsync(document, ct);

    /// <summary>
    /// Walks the host's invoices page by page and settles those of this client, or only the one
    /// <paramref name="onlyInvoiceId"/> names. Returns <see langword="null"/> when that invoice was
    /// not found for this client.
    /// </summary>
    public async Task<ClientSyncReport?> SyncClientAsync(int clientId, IPluginHostBillingDocumentsApi documents, int? onlyInvoiceId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(documents);
        var found = false;
        var done = false;
        var synced = 0;
        var pending = 0;
        var failed = 0;
        string? error = null;
        string? cursor = null;
        // The cap of 1,000 pages at 100 invoices per page allows 100,000 invoices. Past that, the
        // counts so far are returned with scan_limit_reached.
        for (var pageNumber = 0; !done; pageNumber++)
        {
            if (pageNumber >= MaxScanPages)
            {
                error = SyncErrors.ScanLimitReached;
                break;
            }
            var page = await documents.GetBillingDocumentsAsync(
                new BillingDocumentQuery(BillingDocumentKind.Invoice, Cursor: cursor, Limit: 100), ct).ConfigureAwait(false);
            foreach (var document in page.Documents)
            {
                if (onlyInvoiceId.HasValue && document.DocumentId > onlyInvoiceId.Value)
                {
                    // Ordered by id, so nothing further on this page or any later one can be the
                    // document that was asked for.
                    done = true;
                    break;
                }
                if (onlyInvoiceId.HasValue && document.DocumentId != onlyInvoiceId.Value)
                {
                    continue;
                }
                if (document.Client.ClientId != clientId)
                {
                    // Another client's invoice: left alone.
                    if (onlyInvoiceId.HasValue)
                    {
                        // The one invoice asked for belongs to another client. Found stays false,
                        // so the call returns null.
                        done = true;
                        break;
                    }
                    continue;
                }
                found = true;
                // Unlike HandleEventAsync, a pending result here is counted and does not throw.
                switch ((await _invoices.SyncAsync(document, ct).ConfigureAwait(false)).State)
                {
                    case SyncState.Synced or SyncState.Skipped:
                        synced++;
                        break;
                    case SyncState.Pending:
                        pending++;
                        break;
                    default:
                        failed++;
                        break;
                }
                if (onlyInvoiceId.HasValue)
                {
                    done = true;
                    break;
                }
            }
            cursor = page.NextCursor;
            // Done may already be set by a break above. A null cursor also ends the walk after
            // this page.
            done |= cursor is null;
        }
        // Null is returned only for a single-invoice request. A whole-client scan that matches
        // nothing returns a report of zeros.
        if (onlyInvoiceId.HasValue && !found)
        {
            return null;
        }
        return new ClientSyncReport(error, synced, pending, failed);
    }

    /// <summary>What this client's invoices have come to, newest first, with each state in camel case.</summary>
    public async Task<IReadOnlyList<InvoiceStatusRow>> DescribeAsync(int clientId, CancellationToken ct)
    {
        var records = await _records.ListInvoicesAsync(clientId, ct).ConfigureAwait(false);
        // Records are sorted by invoice id, highest first. A missing currency or panel status
        // becomes an empty string.
        return records
            .OrderByDescending(static record => record.InvoiceId)
            .Select(static record => new InvoiceStatusRow(
                record.InvoiceId,
                record.Total,
                record.Currency ?? string.Empty,
                record.PanelStatus ?? string.Empty,
                CamelCase.ConvertName(record.State.ToString()),
                record.QboInvoiceId,
                record.LastError,
                record.LastAttemptAt))
            .ToList();
    }
}
