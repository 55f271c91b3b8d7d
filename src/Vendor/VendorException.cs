using System;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>A call that did not produce a result the handler can act on.</summary>
public sealed class VendorException : Exception
{
    /// <summary>Initializes a new instance.</summary>
    /// <param name="vendorCode">The API's numeric fault code, when it gave one.</param>
    /// <param name="retryAfter">The parsed <c>Retry-After</c> window, when the API gave one.</param>
    public VendorException(VendorFault fault, string? vendorCode = null, TimeSpan? retryAfter = null)
        : base($"The QuickBooks Online call failed ({fault}).")
    {
        // The message names only the fault. The vendor code and retry window live solely in these
        // properties.
        Fault = fault;
        VendorCode = vendorCode;
        // IsTransient counts only Unreachable, ServerError and Throttled, so Unauthorized,
        // GrantRejected, Rejected and InvalidReply are never retried as transient.
        RetryAfter = retryAfter;
    }

    /// <summary>When the API asked to be retried, from its <c>Retry-After</c> value.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>The failure class.</summary>
    public VendorFault Fault { get; }

    /// <summary>The API's numeric fault code, when it gave one.</summary>
    public string? VendorCode { get; }

    /// <summary>Whether retrying the same operation once can succeed where this one did not.</summary>
    public bool IsTransient => Fault is VendorFault.Unreachable or VendorFault.ServerError or VendorFault.Throttled;
}
