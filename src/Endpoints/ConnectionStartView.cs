namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Endpoints;

/// <summary>The address the admin is sent to when starting a connection.</summary>
public sealed record ConnectionStartView(string Url);
