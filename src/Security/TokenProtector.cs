using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Security;

#pragma warning disable CS1591

/// <summary>
/// Seals and opens the Intuit credentials with AES-GCM under a key derived from the
/// deployment's client secret.
///
/// The plugin's store is not the protection boundary here: the operator who can read
/// it can equally read the appsettings file, so a key kept beside the data would
/// protect nothing. Deriving the key from a value the operator already keeps secret
/// means there is exactly one key to guard and nothing new to persist or rotate.
/// </summary>
public sealed class TokenProtector
{
    /// <summary>
    /// Text without this prefix is rejected before any decoding. A new layout would need a new
    /// prefix.
    /// </summary>
    private const string FormatPrefix = "v1.";
    private const int KeySize = 32;

    /// <summary>
    /// This string is part of key derivation. Changing it makes every stored token unreadable, just
    /// as changing the secret does.
    /// </summary>
    private static readonly byte[] KeyInfo =
        Encoding.UTF8.GetBytes("hostpanel:quickbooks-online:token-store:v1");

    private readonly byte[] _key;

    /// <summary>
    /// Derives the working key from the client secret. Changing the secret makes every
    /// stored token decrypt to nothing.
    /// </summary>
    public TokenProtector(string clientSecret)
    {
        ArgumentException.ThrowIfNullOrEmpty(clientSecret);
        // A null salt makes HKDF use a zero salt. The 32-byte output selects AES-256.
        _key = HKDF.DeriveKey(
            HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(clientSecret), KeySize, salt: null, KeyInfo);
    }

    /// <summary>Encrypts a secret for storage as one opaque string.</summary>
    public string Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        // These are 12 bytes and 16 bytes. The nonce is fresh random data on every call, and a
        // nonce must never repeat under one key.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        // GCM output is the same length as its input, so the ciphertext needs no padding.
        var cipher = new byte[plainBytes.Length];

        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(_key, AesGcm.TagByteSizes.MaxSize);
        gcm.Encrypt(nonce, plainBytes, cipher, tag);

        // The layout is nonce, then tag, then ciphertext. A 10-byte secret packs to 38 bytes,
        // which is 52 Base64 characters, or 55 with the prefix.
        var packed = new byte[nonce.Length + tag.Length + cipher.Length];
        nonce.CopyTo(packed, 0);
        tag.CopyTo(packed, nonce.Length);
        cipher.CopyTo(packed, nonce.Length + tag.Length);

        return FormatPrefix + Convert.ToBase64String(packed);
    }

    /// <summary>
    /// Recovers a secret, or <c>null</c> when the value is not one this protector
    /// produced — which is exactly what it becomes when the store is carried to a
    /// deployment with a different client secret.
    /// </summary>
    public string? TryUnprotect(string protectedText)
    {
        ArgumentNullException.ThrowIfNull(protectedText);

        if (!protectedText.StartsWith(FormatPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        byte[] packed;
        try
        {
            packed = Convert.FromBase64String(protectedText[FormatPrefix.Length..]);
        }
        catch (FormatException)
        {
            return null;
        }

        var nonceLength = AesGcm.NonceByteSizes.MaxSize;
        var tagLength = AesGcm.TagByteSizes.MaxSize;
        // Fewer than 28 bytes cannot hold a nonce and tag. An empty secret packs to exactly 28
        // bytes and is accepted.
        if (packed.Length < nonceLength + tagLength)
        {
            return null;
        }

        var plainBytes = new byte[packed.Length - nonceLength - tagLength];
        try
        {
            using var gcm = new AesGcm(_key, tagLength);
            // The slices mirror Protect's layout. Changing either offset breaks every stored
            // value.
            gcm.Decrypt(
                packed.AsSpan(0, nonceLength),
                packed.AsSpan(nonceLength + tagLength),
                packed.AsSpan(nonceLength, tagLength),
                plainBytes);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }

        return Encoding.UTF8.GetString(plainBytes);
    }
}
#pragma warning restore CS1591
