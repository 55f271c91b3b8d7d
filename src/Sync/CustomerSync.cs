/*
 * Makes sure a panel client has a matching QuickBooks customer and returns that customer's
 * identifier. It reads the client's ledger record first. With no stored customer id, it creates
 * the customer, then records the id and a fingerprint of the display name and client data. With a
 * matching fingerprint, it returns the stored id without calling QuickBooks. Otherwise it reads
 * the remote customer, writes an update and stores the new fingerprint.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Accounting;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>Ensures one client's QuickBooks customer, ahead of its invoices.</summary>
/// <param name="session">Grants access to the connection.</param>
/// <param name="api">Issues generic QuickBooks requests.</param>
/// <param name="records">Holds the synchronisation ledger.</param>
public sealed class CustomerSync(QuickBooksSession session, IQuickBooksApi api, SyncRecordStore records)
{
    private readonly QuickBooksSession _session = session ?? throw new ArgumentNullException(nameof(session));
    private readonly IQuickBooksApi _api = api ?? throw new ArgumentNullException(nameof(api));
    private readonly SyncRecordStore _records = records ?? throw new ArgumentNullException(nameof(records));

    /// <summary>Returns the client's QuickBooks customer, creating or updating it as needed.</summary>
    /// <param name="instance">The installation's stable identifier.</param>
    /// <param name="client">The client to mirror.</param>
    /// <param name="currency">The currency the customer is billed in.</param>
    /// <param name="ct">Cancels the operation.</param>
    /// <returns>The QuickBooks customer identifier.</returns>
    public async Task<string> EnsureAsync(
        string instance, BillingParty client, string currency, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(instance);
        ArgumentNullException.ThrowIfNull(client);

        var displayName = QboDocuments.DisplayName(client);
        var fingerprint = QboDocuments.CustomerFingerprint(displayName, client);
        var record = await _records.ReadClientAsync(client.ClientId, ct);
        var customerId = record?.QboCustomerId;

        if (customerId is null)
        {
            var created = await _session.RunAsync(
                s => _api.WriteAsync(
                    s, QboEntity.Customer,
                    QboDocuments.NewCustomer(displayName, client, currency),
                    RequestIds.CustomerCreate(instance, client.ClientId), null, ct), ct);
            // A create reply without an Id throws here, before anything is written to the ledger.
            var id = QboFields.Text(created, QboFields.Id)
                ?? throw new VendorException(VendorFault.InvalidReply);
            // The lambda merges into whatever record exists, or into a new one if there is none,
            // so fields other than these two are kept.
            await _records.UpdateClientAsync(
                client.ClientId, current => (current ?? new ClientRecord()) with
                {
                    QboCustomerId = id,
                    Fingerprint = fingerprint,
                }, ct);
            return id;
        }

        // Reaching this line means the record exists, because the customer id came from it; an
        // unchanged fingerprint skips every remote call.
        if (record?.Fingerprint == fingerprint)
        {
            return customerId;
        }

        await _session.RunAsync<JsonObject?>(async s =>
        {
            var remote = await _api.ReadAsync(s, QboEntity.Customer, customerId, ct);
            // The update has to carry the customer's current SyncToken, so it is read fresh inside
            // the same session call as the write.
            var token = QboFields.Text(remote, QboFields.SyncToken)
                ?? throw new VendorException(VendorFault.InvalidReply);
            return await _api.WriteAsync(
                s, QboEntity.Customer,
                QboDocuments.CustomerUpdate(customerId, token, displayName, client),
                RequestIds.CustomerUpdate(instance, client.ClientId, fingerprint), null, ct);
        }, ct);
        // The fingerprint is stored only after the write succeeds, so a failed update is tried
        // again on the next call.
        await _records.UpdateClientAsync(
            client.ClientId,
            current => (current ?? new ClientRecord()) with { Fingerprint = fingerprint }, ct);
        return customerId;
    }
}
