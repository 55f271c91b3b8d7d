using Hostpanel.Sdk.Plugins.Store;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

/// <summary>
/// Server-held currency → QBO bank account mappings. One JSON blob under a
/// single <see cref="IPluginStore"/> key is the whole repository — the list is
/// small (one row per active currency) and every reader takes it whole, so
/// there is no second file to keep consistent. This class owns the blob's schema.
/// </summary>
public sealed class MappingStore
{
    private const string Key = "currency-mappings";

    /// <summary>
    /// Web defaults write camelCase member names and read them case-insensitively, so the blob's
    /// member names follow that casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly IPluginStore _store;

    public MappingStore(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>Every mapping, ordered by currency. Empty until one is saved.</summary>
    public async Task<IReadOnlyList<CurrencyMapping>> ListAsync(CancellationToken ct)
    {
        var json = await _store.GetAsync(Key, ct);
        if (json is null)
            return [];

        try
        {
            return JsonSerializer.Deserialize<List<CurrencyMapping>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // A corrupt blob must not wedge every subsequent read. Treat it as
            // empty; the next save rewrites the blob from that empty base.
            return [];
        }
    }

    /// <summary>The mapping for one currency, or null when none is stored.</summary>
    public async Task<CurrencyMapping?> FindAsync(string currency, CancellationToken ct)
    {
        var mappings = await ListAsync(ct);
        // Case is ignored here, so "usd" finds a row stored as "USD", while SetAsync and
        // RemoveAsync compare Currency with ordinal equality.
        return mappings.FirstOrDefault(mapping =>
            string.Equals(mapping.Currency, currency, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Upserts by currency: one mapping per currency, last write wins.</summary>
    public async Task SetAsync(CurrencyMapping mapping, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        // Dropping any row with the same currency before appending keeps one row per currency. If
        // the stored blob was corrupt, ListAsync returned empty and this save leaves only the new
        // mapping.
        var mappings = (await ListAsync(ct))
            .Where(existing => existing.Currency != mapping.Currency)
            .Append(mapping);
        await SaveAsync(mappings, ct);
    }

    /// <summary>Removes one currency's mapping. False when none matched.</summary>
    public async Task<bool> RemoveAsync(string currency, CancellationToken ct)
    {
        var existing = await ListAsync(ct);
        var kept = existing.Where(mapping => mapping.Currency != currency).ToList();
        // An unchanged count means nothing matched, so the blob is not rewritten.
        if (kept.Count == existing.Count)
            return false;

        await SaveAsync(kept, ct);
        return true;
    }

    /// <summary>
    /// The full list is written back, so any mapping left out of the sequence is dropped from the
    /// store.
    /// </summary>
    private Task SaveAsync(IEnumerable<CurrencyMapping> mappings, CancellationToken ct)
    {
        // A stable order keeps the blob diffable.
        var ordered = mappings.OrderBy(mapping => mapping.Currency, StringComparer.Ordinal).ToList();
        var json = JsonSerializer.Serialize(ordered, JsonOptions);
        return _store.SetAsync(Key, json, ct);
    }
}
