using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;

/// <summary>Identifies this hostpanel installation to QuickBooks.</summary>
/// <remarks>The identifier is embedded in request identifiers so that a rebuilt database, answering to
/// the same realm, derives different ones. It is minted once and kept.</remarks>
/// <param name="store">Holds this plugin's own data.</param>
public sealed class InstanceIdentity(IPluginStore store)
{
    private const string Key = "instance-id";
    private const int IdBytes = 6; // twelve hexadecimal characters: ample against collision
    private const int IdLength = 12;

    private readonly IPluginStore _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>Returns this installation's identifier, minting it on first use.</summary>
    /// <param name="ct">Cancels the operation.</param>
    public async Task<string> GetAsync(CancellationToken ct)
    {
        var current = await _store.GetAsync(Key, ct);
        // Any stored value other than twelve lowercase hexadecimal characters is treated as absent
        // and replaced.
        if (IsId(current))
        {
            return current;
        }

        // Mint, then keep whatever wins a race between two processes finding the store empty. Minting first
        // keeps the common case to a single read; a rebuilt installation pays a second round trip once.
        var candidate = Convert.ToHexString(RandomNumberGenerator.GetBytes(IdBytes)).ToLowerInvariant();
        if (_store is IPluginStoreAdvanced advanced)
        {
            // A malformed value is removed first, or the conditional write would never replace it.
            if (current is not null)
            {
                await _store.RemoveAsync(Key, ct);
            }

            await advanced.SetIfAbsentAsync(Key, candidate, null, ct);
            var won = await _store.GetAsync(Key, ct);
            // Whichever process wrote first is read back; if the stored value still fails the
            // check, the local candidate is returned.
            return IsId(won) ? won : candidate;
        }

        // Without a conditional write, the candidate is written unconditionally.
        await _store.SetAsync(Key, candidate, ct);
        return candidate;
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase, which is why a minted identifier is lowered before it
    /// is stored.
    /// </summary>
    private static bool IsId([NotNullWhen(true)] string? value)
        => value is not null && value.Length == IdLength && value.All(char.IsAsciiHexDigitLower);
}
