namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Endpoints;

/// <summary>The historical backfill's progress as shown to the admin.</summary>
public sealed record BackfillView(DateTimeOffset? CompletedUpTo, bool InProgress, DateTimeOffset? LastRunAt);
