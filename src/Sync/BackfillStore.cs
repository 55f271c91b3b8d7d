using System.Text.Json;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// Where the backfill has reached. A comfort rather than a correctness boundary: every invoice is
/// recognised by its remote id and is synced at the version it was last synced at, so a lost
/// or replayed checkpoint costs vendor reads and nothing else.
/// </summary>
public sealed class BackfillStore
{
    /// <summary>
    /// There is one key, so the store holds a single checkpoint.
    /// </summary>
    private const string Key = "backfill";

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. A property that is
    /// renamed comes back as its default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IPluginStore _store;

    public BackfillStore(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    public async Task<BackfillCheckpoint> ReadAsync(CancellationToken ct)
    {
        var stored = await _store.GetAsync(Key, ct).ConfigureAwait(false);
        if (stored is null)
        {
            return new BackfillCheckpoint();
        }
        try
        {
            // A stored JSON null deserializes to null and is read as an empty checkpoint.
            return JsonSerializer.Deserialize<BackfillCheckpoint>(stored, JsonOptions) ?? new BackfillCheckpoint();
        }
        catch (JsonException)
        {
            // A value the shape no longer fits is a comfort lost, not a backfill stopped.
            return new BackfillCheckpoint();
        }
    }

    public Task SaveAsync(BackfillCheckpoint checkpoint, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        return _store.SetAsync(Key, JsonSerializer.Serialize(checkpoint, JsonOptions), ct);
    }
}
