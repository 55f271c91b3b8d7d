using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;

/// <summary>An outcome of attempting to establish a QuickBooks Online connection.</summary>
public enum ConnectOutcome
{
    /// <summary>The company was linked and its tokens stored.</summary>
    Connected,

    /// <summary>The request did not correspond to a pending authorization attempt.</summary>
    InvalidRequest,

    /// <summary>The merchant declined the authorization on the vendor's consent page.</summary>
    Declined,

    /// <summary>The vendor refused to exchange the authorization code.</summary>
    ExchangeFailed,
}

/// <summary>
/// The single linked QuickBooks Online account, with its credentials.
/// </summary>
public sealed record ActiveConnection(string RealmId, TokenSet Tokens, DateTimeOffset ConnectedAt);

/// <summary>
/// What the merchant page shows about the linked account.
/// </summary>
public sealed record ConnectionView(bool Connected, string? RealmId, DateTimeOffset? ConnectedAt, DateTimeOffset? ReconnectBy);
