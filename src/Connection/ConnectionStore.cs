using System.Text.Json;

using Hostpanel.Sdk.Plugins.Store;

using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Security;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;

/// <summary>
/// Holds the linked QuickBooks Online company. At most one company is linked at a time, so
/// the record lives under a fixed key rather than one row per company.
/// </summary>
public sealed class ConnectionStore
{
    /// <summary>
    /// There is one fixed key for the whole plugin, so SaveAsync always overwrites the previous
    /// company.
    /// </summary>
    private const string Key = "connection";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads. Changing these options changes
    /// the stored shape that existing records must still match.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IPluginStore _store;
    private readonly TokenProtector _protector;

    public ConnectionStore(IPluginStore store, TokenProtector protector)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(protector);
        _store = store;
        _protector = protector;
    }

    /// <summary>Reads the linked company, or null when none is linked.</summary>
    public async Task<ActiveConnection?> ReadAsync(CancellationToken ct)
    {
        var json = await _store.GetAsync(Key, ct).ConfigureAwait(false);
        if (json is null)
        {
            return null;
        }

        StoredConnection? stored;
        try
        {
            // Unreadable JSON, an invalid realm id and a token that fails to decrypt all read as
            // "not linked" rather than throwing. Callers then get NotConnectedException, and the
            // merchant can link again.
            stored = JsonSerializer.Deserialize<StoredConnection>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        if (stored is null || !QuickBooksApi.IsRealmId(stored.RealmId))
        {
            return null;
        }

        // Both tokens must decrypt. If either fails, the record is treated as absent rather than
        // returned half-usable.
        var access = _protector.TryUnprotect(stored.AccessToken);
        var refresh = _protector.TryUnprotect(stored.RefreshToken);
        if (access is null || refresh is null)
        {
            return null;
        }

        return new ActiveConnection(
            stored.RealmId,
            new TokenSet(access, refresh, stored.AccessExpiresAt, stored.RefreshExpiresAt),
            stored.ConnectedAt);
    }

    /// <summary>Stores the linked company, replacing any company that was linked before it.</summary>
    public Task SaveAsync(ActiveConnection connection, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Only the two tokens are encrypted. The realm id and timestamps stay readable in the
        // stored JSON.
        var stored = new StoredConnection
        {
            RealmId = connection.RealmId,
            AccessToken = _protector.Protect(connection.Tokens.AccessToken),
            RefreshToken = _protector.Protect(connection.Tokens.RefreshToken),
            AccessExpiresAt = connection.Tokens.AccessExpiresAt,
            RefreshExpiresAt = connection.Tokens.RefreshExpiresAt,
            ConnectedAt = connection.ConnectedAt,
        };
        return _store.SetAsync(Key, JsonSerializer.Serialize(stored, JsonOptions), ct);
    }

    /// <summary>Forgets the linked company.</summary>
    public Task RemoveAsync(CancellationToken ct) => _store.RemoveAsync(Key, ct);
}
