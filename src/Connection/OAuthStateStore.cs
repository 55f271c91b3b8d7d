using System.Globalization;
using System.Security.Cryptography;

using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;

/// <summary>
/// Holds the state values of consent attempts that have not been redeemed yet. The value
/// the vendor sends back is the only proof that this server started the attempt, so it must
/// be unguessable and usable exactly once.
/// </summary>
public sealed class OAuthStateStore
{
    private const string KeyPrefix = "oauth-state:";

    private const int StateBytes = 32;
    private const int StateLength = 64;

    /// <summary>A consent attempt that is not finished inside this window is abandoned.</summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly IPluginStore _store;
    private readonly TimeProvider _timeProvider;

    public OAuthStateStore(IPluginStore store, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _store = store;
        _timeProvider = timeProvider;
    }

    /// <summary>Issues a fresh state value for a new consent attempt.</summary>
    public async Task<string> IssueAsync(CancellationToken ct)
    {
        // 32 random bytes become 64 lowercase hex characters, which is exactly the shape
        // ConsumeAsync accepts.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(StateBytes)).ToLowerInvariant();
        var expires = _timeProvider.GetUtcNow().Add(Lifetime);
        var value = expires.ToString("O", CultureInfo.InvariantCulture);
        // A store with expiry support drops the entry after Lifetime. Otherwise the entry stays
        // until it is redeemed, and the stored expiry alone enforces the window.
        if (_store is IPluginStoreAdvanced store)
        {
            await store.SetAsync(KeyPrefix + state, value, Lifetime, ct).ConfigureAwait(false);
        }
        else
        {
            await _store.SetAsync(KeyPrefix + state, value, ct).ConfigureAwait(false);
        }

        return state;
    }

    /// <summary>
    /// Redeems a state value. A value can be redeemed only once, and only while it has not
    /// expired.
    /// </summary>
    public async Task<bool> ConsumeAsync(string? state, CancellationToken ct)
    {
        // Ill-formed values are rejected before they become part of a store key.
        if (state is null ||
            state.Length != StateLength ||
            !state.All(char.IsAsciiHexDigitLower))
        {
            return false;
        }

        var key = KeyPrefix + state;
        var expiresText = await _store.GetAsync(key, ct).ConfigureAwait(false);
        // The value counts only if RemoveAsync reports true. Of two concurrent redemptions of the
        // same value, only the one that gets true passes.
        if (expiresText is null || !await _store.RemoveAsync(key, ct).ConfigureAwait(false))
        {
            return false;
        }

        // The expiry is checked after removal, so an expired value is deleted as well as rejected.
        // The round-trip "O" text parses back to the exact instant.
        return DateTimeOffset.TryParse(
                   expiresText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expires)
               && expires > _timeProvider.GetUtcNow();
    }
}
