namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>Why a call to Intuit did not produce a usable result.</summary>
public enum VendorFault
{
    /// <summary>The vendor could not be reached, or did not answer in time.</summary>
    Unreachable,

    /// <summary>The vendor answered with a 5xx status.</summary>
    ServerError,

    /// <summary>The vendor asked for calls to slow down.</summary>
    Throttled,

    /// <summary>The API refused the access token.</summary>
    Unauthorized,

    /// <summary>The identity service refused the code or refresh token: the grant is dead.</summary>
    GrantRejected,

    /// <summary>The vendor refused the request itself.</summary>
    Rejected,

    /// <summary>The reply could not be used: unreadable, oversized, redirected or missing fields.</summary>
    InvalidReply,
}
