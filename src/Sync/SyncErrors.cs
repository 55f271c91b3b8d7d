using System.Globalization;
using System.Text;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// The codes a sync reports its failures under.
/// </summary>
public static class SyncErrors
{
    /// <remarks>Not a failure of a document: the sync has not run because there is no connection.</remarks>
    public const string NotConnected = "not_connected";

    public const string VendorUnavailable = "vendor_unavailable";
    public const string VendorInvalidReply = "vendor_invalid_reply";
    /// <summary>
    /// Sent alone when the vendor gives no code, otherwise followed by ":" and that code.
    /// </summary>
    public const string VendorRejectedPrefix = "vendor_rejected";

    public const string CurrencyNotMapped = "currency_not_mapped";
    public const string TaxNotMappedPrefix = "tax_not_mapped";
    public const string TaxCodesDiffer = "tax_codes_differ";
    public const string TotalChangedAfterPayment = "total_changed_after_payment";
    public const string CancelledAfterPayment = "cancelled_after_payment";
    public const string PaymentReversalNotBooked = "payment_reversal_not_booked";
    public const string ReopenedAfterVoid = "reopened_after_void";
    public const string ScanLimitReached = "scan_limit_reached";

    /// <remarks>
    /// The longest name the code carries; only letters, digits, space and "-._" survive.
    /// </remarks>
    private const int MaxNameLength = 40;

    /// <summary>
    /// Gives "tax_not_mapped:{name}:{rate}" with ":{jurisdiction}" added when one is given. The
    /// rate keeps at most four decimals and no trailing zeros, so 20.00 gives "20" and 8.87500
    /// gives "8.875". A name that cleans to nothing still leaves its empty field.
    /// </summary>
    public static string TaxNotMapped(string name, decimal rate, string? jurisdiction)
    {
        ArgumentNullException.ThrowIfNull(name);

        var builder = new StringBuilder(TaxNotMappedPrefix)
            .Append(':').Append(Clean(name)).Append(':').Append(rate.ToString("0.####", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(jurisdiction))
        {
            builder.Append(':').Append(Clean(jurisdiction));
        }

        return builder.ToString();
    }

    private static string Clean(string text)
    {
        // Characters outside the allowed set are removed, not replaced. The cut to 40 comes after
        // trimming, so the result can end in a space.
        var clean = new string(text.Where(character => char.IsAsciiLetterOrDigit(character) || character is ' ' or '-' or '.' or '_').ToArray()).Trim();
        return clean.Length <= MaxNameLength ? clean : clean[..MaxNameLength];
    }
}

/// <summary>
/// Why a sync attempt stopped: <see cref="SyncState.Pending"/> for a wait,
/// <see cref="SyncState.NeedsMapping"/> for a missing mapping, and <see cref="SyncState.Failed"/>
/// for a document QuickBooks refused.
/// </summary>
public sealed record SyncFailure(SyncState State, string Code)
{
    /// <summary>
    /// Order matters. A transient fault maps to vendor_unavailable before InvalidReply is checked.
    /// Any vendor fault not caught above is a refusal. Exceptions not listed return null.
    /// </summary>
    public static SyncFailure? From(Exception exception) => exception switch
    {
        MappingMissingException mapping => new SyncFailure(SyncState.NeedsMapping, mapping.Code),
        NotConnectedException => new SyncFailure(SyncState.Pending, SyncErrors.NotConnected),
        VendorException { IsTransient: true } => new SyncFailure(SyncState.Pending, SyncErrors.VendorUnavailable),
        VendorException { Fault: VendorFault.InvalidReply } => new SyncFailure(SyncState.Pending, SyncErrors.VendorInvalidReply),
        VendorException vendor => new SyncFailure(
            SyncState.Failed, vendor.VendorCode is null ? SyncErrors.VendorRejectedPrefix : SyncErrors.VendorRejectedPrefix + ':' + vendor.VendorCode),
        _ => null,
    };
}
