namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;

/// <summary>
/// The linked company as <see cref="ConnectionStore"/> keeps it: both tokens protected, the realm id
/// and the times in the clear.
/// </summary>
public sealed class StoredConnection
{
    /// <summary>The company's realm id.</summary>
    public string? RealmId { get; init; }

    /// <summary>The protected access token.</summary>
    public string AccessToken { get; init; } = "";

    /// <summary>The protected refresh token.</summary>
    public string RefreshToken { get; init; } = "";

    /// <summary>When the access token runs out.</summary>
    public DateTimeOffset AccessExpiresAt { get; init; }

    /// <summary>When the refresh token runs out.</summary>
    public DateTimeOffset RefreshExpiresAt { get; init; }

    /// <summary>When the company was linked.</summary>
    public DateTimeOffset ConnectedAt { get; init; }
}
