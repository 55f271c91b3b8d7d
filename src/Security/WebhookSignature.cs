using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Security;

#pragma warning disable CS1591

/// <summary>
/// Verifies Intuit's <c>intuit-signature</c> header: an HMAC-SHA256 of the raw body,
/// keyed with the application's verifier token, sent base64-encoded.
/// </summary>
public static class WebhookSignature
{
    /// <summary>The header carrying the signature, as Intuit spells it.</summary>
    public const string HeaderName = "intuit-signature";

    /// <summary>
    /// This bounds the stackalloc below. A SHA-256 signature is 44 Base64 characters.
    /// </summary>
    private const int MaxHeaderLength = 128;

    /// <summary>
    /// Verifies a body against its signature. The header is the exact Base64 text Intuit
    /// sent, so it is decoded to raw bytes and compared byte-for-byte against the raw
    /// HMAC output — not compared as text, which would fail on any formatting the
    /// sender did not produce.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> body, string? signatureHeader, string verifierToken)
    {
        // An empty token throws rather than returning false, because the token is optional in
        // settings. Callers must check for it first.
        ArgumentException.ThrowIfNullOrEmpty(verifierToken);

        if (string.IsNullOrEmpty(signatureHeader) || signatureHeader.Length > MaxHeaderLength)
        {
            return false;
        }

        // The decoded buffer is sized to the header (decoded length is at most 3/4 of
        // it), so any valid Base64 header fits, and one that decodes to the wrong
        // length is rejected by the length check.
        Span<byte> decoded = stackalloc byte[signatureHeader.Length];
        // The trimmed text is never longer than the buffer sized from the untrimmed header.
        if (!Convert.TryFromBase64String(signatureHeader.Trim(), decoded, out var decodedLength))
        {
            return false;
        }

        // The body must be the exact bytes received. Parsing and re-serialising would change the
        // MAC.
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(verifierToken), body);
        // FixedTimeEquals takes the same time wherever the bytes differ.
        return decodedLength == expected.Length
            && CryptographicOperations.FixedTimeEquals(expected, decoded[..decodedLength]);
    }
}
#pragma warning restore CS1591
