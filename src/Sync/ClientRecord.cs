namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// One client's QuickBooks Online customer id and the fingerprint of the details sent with it, plus
/// the invoices that were waiting on that customer.
/// </summary>
public sealed record ClientRecord
{
    public string? QboCustomerId { get; init; }
    public string? Fingerprint { get; init; }
    /// <summary>
    /// The list is empty by default, so a new record has no waiting invoices.
    /// </summary>
    public IReadOnlyList<int> InvoiceIds { get; init; } = Array.Empty<int>();
}
