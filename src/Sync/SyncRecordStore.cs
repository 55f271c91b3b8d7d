using System.Globalization;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

#pragma warning disable CS1591

/// <summary>
/// The plugin's own bookkeeping: which QuickBooks object each HostPanel document
/// became, and which documents each client has been mirrored under.
///
/// Shards rather than one record per client, so a busy client does not turn every
/// reconcile into serialising the whole history. Invoices travel in numbered shards
/// because a single record carrying a client's whole invoice history would only fit
/// the store while that history stays short.
/// </summary>
public sealed class SyncRecordStore
{
    /// <summary>
    /// Invoices held in each shard. Fixed rather than tuned: the shard is addressed
    /// by where the id falls, so two callers must agree without asking one another.
    /// </summary>
    public const int BucketSize = 50;

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. Dictionary keys are
    /// written as JSON strings and are read back as ints.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly IPluginStore _store;
    /// <summary>
    /// One permit per instance. Every write in this class takes it, and reads never do. The
    /// semaphore is not reentrant, so code holding it must call UpdateClientCoreAsync and never
    /// UpdateClientAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncRecordStore(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    public async Task<ClientRecord?> ReadClientAsync(int clientId, CancellationToken ct)
    {
        var bucket = await ReadBucketAsync<ClientRecord>(ClientKey(clientId), ct);
        return bucket.GetValueOrDefault(clientId);
    }

    /// <summary>
    /// Changes a client's record, stored or absent, under the write lock, so an
    /// invoice written alongside it cannot be lost to two writers reading the same
    /// client at once.
    /// </summary>
    public async Task<ClientRecord> UpdateClientAsync(
        int clientId, Func<ClientRecord, ClientRecord> change, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The wait sits outside the try. A cancelled wait throws before acquiring, so it never
        // reaches a Release for a permit it never held.
        await _gate.WaitAsync(ct);
        try
        {
            return await UpdateClientCoreAsync(clientId, change, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<InvoiceSyncRecord?> ReadInvoiceAsync(int invoiceId, CancellationToken ct)
    {
        var bucket = await ReadBucketAsync<InvoiceSyncRecord>(InvoiceKey(invoiceId), ct);
        return bucket.GetValueOrDefault(invoiceId);
    }

    /// <summary>
    /// Stores an invoice's record, adds it to its client's set, and waits for both.
    /// The lock is held from the read of the client to the write of the set, so
    /// two invoices written for one client at once cannot both read the old set and
    /// drop each other on the way back.
    /// </summary>
    public async Task SaveInvoiceAsync(InvoiceSyncRecord record, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(record);
        await _gate.WaitAsync(ct);
        try
        {
            var key = InvoiceKey(record.InvoiceId);
            var bucket = await ReadBucketAsync<InvoiceSyncRecord>(key, ct);
            bucket[record.InvoiceId] = record;
            await _store.SetAsync(key, JsonSerializer.Serialize(bucket, JsonOptions), ct);

            var client = await ReadClientAsync(record.ClientId, ct);
            // Saving an invoice that is already listed leaves the client shard untouched. The
            // check also keeps ids unique in the set.
            if (client is null || !client.InvoiceIds.Contains(record.InvoiceId))
            {
                await UpdateClientCoreAsync(
                    record.ClientId,
                    current => (current ?? new ClientRecord()) with
                    {
                        InvoiceIds = [.. (current?.InvoiceIds ?? []).Append(record.InvoiceId).Order()],
                    },
                    ct);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<InvoiceSyncRecord>> ListInvoicesAsync(
        int clientId, CancellationToken ct)
    {
        var client = await ReadClientAsync(clientId, ct);
        var records = new List<InvoiceSyncRecord>();
        // Ids in one shard are grouped so each shard is read once. For example, ids 3, 47 and 120
        // need only shards i0 and i2.
        foreach (var group in (client?.InvoiceIds ?? []).GroupBy(id => id / BucketSize))
        {
            var bucket = await ReadBucketAsync<InvoiceSyncRecord>(
                InvoiceKey(group.First()), ct);
            // An id listed for the client but absent from its shard is dropped from the result
            // rather than returned as null.
            records.AddRange(group.Order().Select(
                id => bucket.GetValueOrDefault(id)).OfType<InvoiceSyncRecord>());
        }

        return records;
    }

    private async Task<ClientRecord> UpdateClientCoreAsync(
        int clientId, Func<ClientRecord, ClientRecord> change, CancellationToken ct)
    {
        // The other clients in the bucket are written back untouched, so updating one
        // client never wipes another's record.
        var key = ClientKey(clientId);
        var bucket = await ReadBucketAsync<ClientRecord>(key, ct);
        var updated = change(bucket.GetValueOrDefault(clientId));
        bucket[clientId] = updated;
        await _store.SetAsync(key, JsonSerializer.Serialize(bucket, JsonOptions), ct);
        return updated;
    }

    /// <summary>
    /// Fifty clients share one key. Client 137 lives in "u2" next to clients 100 to 149.
    /// </summary>
    private static string ClientKey(int clientId) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"u{clientId / BucketSize}");

    private static string InvoiceKey(int invoiceId) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"i{invoiceId / BucketSize}");

    private async Task<Dictionary<int, T>> ReadBucketAsync<T>(string key, CancellationToken ct)
    {
        var json = await _store.GetAsync(key, ct);
        // A shard never written reads as empty, so the first save creates it.
        if (json is null)
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<int, T>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
#pragma warning restore CS1591
