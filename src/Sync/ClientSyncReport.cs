namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>The panel-visible state of one client's accounting data.</summary>
/// <param name="Error">The last sync problem recorded for the client, if any.</param>
/// <param name="Synced">Items confirmed by QuickBooks.</param>
/// <param name="Pending">Items awaiting synchronisation.</param>
/// <param name="Failed">Items that could not sync.</param>
public sealed record ClientSyncReport(string? Error, int Synced, int Pending, int Failed);
