using System;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>One invoice as the client's billing screen reports it: the panel's own state and QuickBooks'.</summary>
/// <param name="InvoiceId">The panel invoice identifier.</param>
/// <param name="Total">The total billed.</param>
/// <param name="Currency">The billing currency.</param>
/// <param name="PanelStatus">The invoice's status in the panel.</param>
/// <param name="State">The synchronisation state, or the absence of one.</param>
/// <param name="QboInvoiceId">The QuickBooks invoice identifier, when one is held.</param>
/// <param name="LastError">The last recorded problem, when there is one.</param>
/// <param name="LastAttemptAt">When synchronisation last tried, when it has.</param>
public sealed record InvoiceStatusRow(
    int InvoiceId, decimal Total, string Currency, string PanelStatus,
    string? State, string? QboInvoiceId, string? LastError, DateTimeOffset? LastAttemptAt);
