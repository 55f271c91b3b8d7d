using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Security;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Webhooks;

/// <summary>
/// Accepts QuickBooks webhook deliveries.
/// </summary>
/// <remarks>
/// <para>
/// Intuit signs the body with HMAC-SHA256 under the verifier token and sends the result
/// base64-encoded in the <c>intuit-signature</c> header. Verification has to compare the raw bytes
/// Intuit sent, so this receiver takes them as they arrived rather than after binding.
/// </para>
/// <para>
/// Webhooks are not the trigger for sync. A delivery exists only when syncing is already on, and it
/// carries the company id rather than a Hostpanel invoice id, so it could never synchronise one
/// invoice. This receiver records that Intuit spoke and how many entities it left; a changed entity
/// is picked up by the next sync, or by the administrator's full back-fill.
/// </para>
/// </remarks>
public sealed class WebhookReceiver
{
    /// <summary>Remembered only long enough to catch a verbatim redelivery.</summary>
    private static readonly TimeSpan SeenLifetime = TimeSpan.FromDays(1);

    private const string SeenKeyPrefix = "webhook:";
    private const string LastKey = "webhook-last";

    private readonly IPluginStore _store;
    private readonly string? _verifierToken;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    /// <summary>Builds the receiver.</summary>
    public WebhookReceiver(IPluginStore store, string? verifierToken, TimeProvider timeProvider, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _store = store;
        _verifierToken = verifierToken;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Verifies and records one delivery.</summary>
    /// <param name="body">The raw request body, exactly as it arrived.</param>
    /// <param name="signature">The <c>intuit-signature</c> header, or null when it was absent.</param>
    /// <param name="ct">Cancels the request.</param>
    public async Task<WebhookOutcome> ReceiveAsync(ReadOnlyMemory<byte> body, string? signature, CancellationToken ct)
    {
        // A null verifier token disables the receiver before the body or signature is looked at.
        if (_verifierToken is null)
        {
            return WebhookOutcome.Disabled;
        }

        // The signature is checked before anything is written, so an unsigned or forged body never
        // reaches the store.
        if (!WebhookSignature.IsValid(body.Span, signature, _verifierToken))
        {
            _logger.LogWarning("A QuickBooks Online webhook with an invalid signature was refused");
            return WebhookOutcome.InvalidSignature;
        }

        // The key is "webhook:" plus the lowercase hex of the body's SHA-256, which is 8 + 64 = 72
        // characters. A change to any byte, even whitespace, gives a new key, so only verbatim
        // redeliveries are caught.
        string seenKey = SeenKeyPrefix + Convert.ToHexString(SHA256.HashData(body.Span)).ToLowerInvariant();
        if (!await MarkOnceAsync(seenKey, ct))
        {
            return WebhookOutcome.Duplicate;
        }

        int entities = CountEntities(body);
        JsonObject received = new()
        {
            ["receivedAt"] = _timeProvider.GetUtcNow(),
            ["entities"] = entities
        };
        // This key is overwritten on every delivery, so it holds only the latest one.
        await _store.SetAsync(LastKey, received.ToJsonString(), ct);

        _logger.LogInformation("QuickBooks Online reported {EntityCount} changed entities", entities);
        return WebhookOutcome.Accepted;
    }

    /// <summary>Reads how many entities were listed across the change notifications.</summary>
    private static int CountEntities(ReadOnlyMemory<byte> body)
    {
        try
        {
            // A body with no "eventNotifications" array counts 0. For example, notifications
            // listing 3 and 2 entities give 5, and a notification without an entities array adds
            // 0.
            if (JsonNode.Parse(body.Span)?["eventNotifications"] is not JsonArray notifications)
            {
                return 0;
            }

            return notifications.Sum(notification =>
                notification?["dataChangeEvent"]?["entities"] is JsonArray entities ? entities.Count : 0);
        }
        catch (JsonException)
        {
            // A signed body that is not JSON still counts as Accepted, with 0 entities.
            return 0;
        }
    }

    /// <summary>
    /// Records a delivery, refusing one already seen. Uses the store's atomic write where the
    /// host provides one; otherwise the check and the write are two operations and a duplicate that
    /// arrived between them would be recorded twice, which is a log line and nothing more.
    /// </summary>
    private async Task<bool> MarkOnceAsync(string key, CancellationToken ct)
    {
        if (_store is IPluginStoreAdvanced advanced)
        {
            try
            {
                // This returns false when the key already exists. An entry written here expires
                // after SeenLifetime.
                return await advanced.SetIfAbsentAsync(key, "1", SeenLifetime, ct);
            }
            catch (PluginStoreQuotaException)
            {
                // Deduplication is an optimisation. A delivery that could not be recorded is still
                // processed; the next one carries different data or is harmless to repeat.
                return true;
            }
        }

        if (await _store.GetAsync(key, ct) is not null)
        {
            return false;
        }

        await _store.SetAsync(key, "1", ct);
        return true;
    }
}
