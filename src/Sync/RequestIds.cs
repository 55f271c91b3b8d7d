/*
 * Builds the request ids sent with writes, each made of "hp", the instance, a letter for the kind
 * of write and the panel id. Creates end in "-new", so every retry of one create repeats the same
 * id. Revisions end in the first twelve characters of a fingerprint, so a changed body gets a new
 * id while an unchanged one repeats it. Hash supplies these fingerprints.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>
/// The request ids the plugin sends with every write, so that a retried request is not
/// performed twice.
/// </summary>
public static class RequestIds
{
    private const int HashLength = 12;

    public static string CustomerCreate(string instance, int clientId) =>
        $"hp{instance}-c{Id(clientId)}-new";

    /// <summary>
    /// The fingerprint must be at least twelve characters long; Hash returns exactly twelve.
    /// </summary>
    public static string CustomerUpdate(string instance, int clientId, string fingerprint) =>
        $"hp{instance}-c{Id(clientId)}-{fingerprint[..HashLength]}";

    public static string InvoiceCreate(string instance, int invoiceId) =>
        $"hp{instance}-i{Id(invoiceId)}-new";

    public static string InvoiceRevision(string instance, int invoiceId, string fingerprint) =>
        $"hp{instance}-i{Id(invoiceId)}-{fingerprint[..HashLength]}";

    public static string InvoiceVoid(string instance, int invoiceId) =>
        "hp" + instance + "-v" + Id(invoiceId);

    public static string Payment(string instance, int paymentId) => "hp" + instance + "-p" + Id(paymentId);

    public static string Refund(string instance, int refundId) => "hp" + instance + "-r" + Id(refundId);

    /// <remarks>Twelve lower-case hex characters of the SHA-256 of the text.</remarks>
    public static string Hash(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // SHA-256 yields 32 bytes, that is 64 hex characters, of which the first twelve are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..HashLength];
    }

    private static string Id(int id) => id.ToString(CultureInfo.InvariantCulture);
}

public sealed class SyncDeferredException(string code)
    : Exception(string.Concat("The QuickBooks Online sync is waiting: ", code, "."))
{
    public string Code { get; } = code;
}
