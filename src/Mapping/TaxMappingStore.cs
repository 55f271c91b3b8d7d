using Hostpanel.Sdk.Plugins.Store;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

/// <summary>
/// Server-held local-tax → QBO tax-code mappings. One JSON blob under a single
/// <see cref="IPluginStore"/> key is the whole repository — one row per mapped
/// line tax, and every reader takes it whole, so this sits beside
/// <see cref="MappingStore"/> under its own key rather than growing that blob's
/// schema. This class owns the blob's shape.
/// </summary>
public sealed class TaxMappingStore
{
    /// <summary>
    /// This key must stay distinct from MappingStore's, since both classes write one whole blob
    /// under their own key.
    /// </summary>
    private const string Key = "tax-mappings";

    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly IPluginStore _store;

    public TaxMappingStore(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>Every mapping, ordered by name. Empty until one is saved.</summary>
    public async Task<IReadOnlyList<TaxMapping>> ListAsync(CancellationToken ct)
    {
        var json = await _store.GetAsync(Key, ct);
        if (json is null)
            return [];

        try
        {
            return JsonSerializer.Deserialize<List<TaxMapping>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // A corrupt blob must not wedge every subsequent read; the next save
            // rewrites it from that empty base.
            return [];
        }
    }

    /// <summary>Upserts by the full composite key: one mapping per key, last write wins.</summary>
    public async Task SetAsync(TaxMapping mapping, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(mapping);

        // Matches trims and ignores case in the name and jurisdiction, so saving "vat " at 5
        // replaces a stored "VAT" at 5.0 rather than adding a second row.
        var mappings = (await ListAsync(ct))
            .Where(existing => !existing.Matches(mapping.Name, mapping.Rate, mapping.Jurisdiction))
            .Append(mapping);
        await SaveAsync(mappings, ct);
    }

    /// <summary>Removes the mapping under that composite key. False when none matched.</summary>
    public async Task<bool> RemoveAsync(string name, decimal rate, string? jurisdiction, CancellationToken ct)
    {
        var existing = await ListAsync(ct);
        var kept = existing.Where(mapping => !mapping.Matches(name, rate, jurisdiction)).ToList();
        // An unchanged count means no row matched the key, so nothing is written.
        if (kept.Count == existing.Count)
            return false;

        await SaveAsync(kept, ct);
        return true;
    }

    private Task SaveAsync(IEnumerable<TaxMapping> mappings, CancellationToken ct)
    {
        // A stable order keeps the blob diffable.
        var ordered = mappings
            .OrderBy(mapping => mapping.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(mapping => mapping.Rate)
            .ThenBy(mapping => mapping.Jurisdiction, StringComparer.Ordinal)
            .ToList();
        var json = JsonSerializer.Serialize(ordered, JsonOptions);
        return _store.SetAsync(Key, json, ct);
    }
}
