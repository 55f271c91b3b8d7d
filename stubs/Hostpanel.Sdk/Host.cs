// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the panel's billing-documents service that a
// call's Host may offer, only the members the plug-in calls.
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>Reads the panel's billing documents, page by page.</summary>
public interface IPluginHostBillingDocumentsApi
{
    /// <summary>
    /// One page of documents, ascending by id. Throws <see cref="ArgumentException"/> for a cursor
    /// the panel does not hold and <see cref="PluginHostAccessException"/> when the plug-in was not
    /// granted the documents.
    /// </summary>
    Task<BillingDocumentPage> GetBillingDocumentsAsync(BillingDocumentQuery query, CancellationToken ct);
}

/// <summary>Which documents to read: a kind, changed on or after a time, from a cursor.</summary>
public sealed record BillingDocumentQuery(
    BillingDocumentKind Kind, DateTimeOffset? ChangedSince = null, string? Cursor = null, int Limit = 100);

/// <summary>One page of documents, and where the next one starts, or null after the last.</summary>
public sealed record BillingDocumentPage(IReadOnlyList<BillingDocument> Documents, string? NextCursor);

/// <summary>Thrown when the panel refuses the plug-in a service it asked for.</summary>
public sealed class PluginHostAccessException : Exception
{
    /// <summary>Creates the exception with a fixed message.</summary>
    public PluginHostAccessException()
        : base("The plugin was not granted this service.")
    {
    }
}
