// Stand-in for the panel's billing-documents service: its invoices held in a list, read ascending by
// id, page by page behind an opaque cursor, filtered by when each one last changed in the panel.
// Used by the example host and the tests, never by the plug-in.
using System.Globalization;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Host;

namespace Hostpanel.Hosts;

/// <summary>The panel's billing documents, held in memory.</summary>
public sealed class PanelBillingDocuments : IPluginHostBillingDocumentsApi
{
    private readonly SortedDictionary<int, (BillingDocument Document, DateTimeOffset ChangedAt)> _documents = [];
    private readonly Lock _gate = new();

    /// <summary>Adds or replaces a document, as changed at <paramref name="changedAt"/>.</summary>
    public void Put(BillingDocument document, DateTimeOffset changedAt)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
        {
            _documents[document.DocumentId] = (document, changedAt);
        }
    }

    /// <summary>The document with that id, or null.</summary>
    public BillingDocument? Find(int documentId)
    {
        lock (_gate)
        {
            return _documents.TryGetValue(documentId, out var entry) ? entry.Document : null;
        }
    }

    /// <inheritdoc />
    public Task<BillingDocumentPage> GetBillingDocumentsAsync(BillingDocumentQuery query, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentOutOfRangeException.ThrowIfLessThan(query.Limit, 1);
        // The cursor is the last id of the page before; the plug-in only hands it back.
        var after = 0;
        if (query.Cursor is not null && !int.TryParse(query.Cursor, NumberStyles.None, CultureInfo.InvariantCulture, out after))
        {
            throw new ArgumentException("The cursor is not one this panel issued.", nameof(query));
        }

        lock (_gate)
        {
            // The change filter is inclusive: a document changed exactly at ChangedSince is read.
            var matches = _documents.Values
                .Where(entry => entry.Document.Kind == query.Kind && entry.Document.DocumentId > after
                    && (query.ChangedSince is null || entry.ChangedAt >= query.ChangedSince))
                .Select(entry => entry.Document)
                .Take(query.Limit + 1)
                .ToList();
            var page = matches.Take(query.Limit).ToList();
            var next = matches.Count > query.Limit ? page[^1].DocumentId.ToString(CultureInfo.InvariantCulture) : null;
            return Task.FromResult(new BillingDocumentPage(page, next));
        }
    }
}
