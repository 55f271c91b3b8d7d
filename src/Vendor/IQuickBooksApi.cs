using System.Text.Json.Nodes;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>The QuickBooks Online entity calls the sync makes.</summary>
public interface IQuickBooksApi
{
    /// <summary>The first entity the query finds, or null when it finds none.</summary>
    Task<JsonObject?> QueryOneAsync(ApiSession session, QboEntity entity, string query, CancellationToken ct);

    /// <summary>Reads one entity by its id.</summary>
    Task<JsonObject> ReadAsync(ApiSession session, QboEntity entity, string id, CancellationToken ct);

    /// <summary>
    /// Creates or updates an entity, or runs <paramref name="operation"/> on it, under a request id
    /// that makes a retried write answer without being done twice.
    /// </summary>
    Task<JsonObject> WriteAsync(ApiSession session, QboEntity entity, JsonObject body, string requestId,
        string? operation, CancellationToken ct);
}
