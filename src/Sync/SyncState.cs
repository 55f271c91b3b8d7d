namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>Where one invoice's mirroring stands.</summary>
public enum SyncState
{
    /// <summary>Not done yet, or waiting on the vendor or the connection.</summary>
    Pending,

    /// <summary>QuickBooks holds the invoice as the panel reports it.</summary>
    Synced,

    /// <summary>Nothing to write: cancelled before it reached QuickBooks.</summary>
    Skipped,

    /// <summary>Refused, by QuickBooks or by a rule of the sync.</summary>
    Failed,

    /// <summary>Waiting on a currency or tax mapping an administrator has to add.</summary>
    NeedsMapping,

    /// <summary>Written, with something left for a person to look at.</summary>
    NeedsReview,
}
