using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;

/// <summary>
/// Runs QuickBooks calls against the linked company, choosing its token for each one.
/// </summary>
/// <remarks>
/// The access token is refreshed before it expires rather than discovered to be stale by a
/// failed request, and a throttling reply from the vendor pauses further calls here rather
/// than in every caller.
/// </remarks>
public sealed class QuickBooksSession : IDisposable
{
    /// <summary>How long before its expiry the access token is renewed.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan DefaultBackoff = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    private readonly ConnectionStore _connections;
    private readonly IIntuitOAuthClient _oauth;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// The pause end is kept as UTC ticks in a long so Interlocked can read and write it without a
    /// lock. Zero means no pause, because zero minus now is always negative.
    /// </summary>
    private long _throttledUntilTicks;
    /// <summary>
    /// This serializes refreshes within this instance only. Two sessions sharing one store are not
    /// coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public QuickBooksSession(
        ConnectionStore connections,
        IIntuitOAuthClient oauth,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(oauth);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _connections = connections;
        _oauth = oauth;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Runs <paramref name="call"/> with a valid access token, refreshing it up front when
    /// it is close to expiry and once more if the vendor rejects it.
    /// </summary>
    /// <typeparam name="T">The result of the call.</typeparam>
    /// <param name="call">The QuickBooks request, given the company and access token.</param>
    /// <param name="ct">Cancels the call and any refresh it triggers.</param>
    /// <returns>The result of <paramref name="call"/>.</returns>
    /// <exception cref="NotConnectedException">No company is linked.</exception>
    /// <exception cref="VendorException">
    /// The vendor refused the call for a reason that retrying cannot fix.
    /// </exception>
    public async Task<T> RunAsync<T>(
        Func<ApiSession, Task<T>> call,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms.
        var waitTicks = Interlocked.Read(ref _throttledUntilTicks);
        // Example: with the pause ending 40 s from now, wait is 40 s and is passed to the caller
        // as the retry delay.
        var wait = TimeSpan.FromTicks(waitTicks - _timeProvider.GetUtcNow().UtcTicks);
        if (wait > TimeSpan.Zero)
        {
            // Fail fast rather than sleeping out the pause inside the caller.
            throw new VendorException(VendorFault.Throttled, null, wait);
        }

        try
        {
            return await RunAuthorizedAsync(call, ct).ConfigureAwait(false);
        }
        catch (VendorException vendorException) when (vendorException.Fault == VendorFault.Throttled)
        {
            // Example: a RetryAfter of 20 min is capped to 5 min, and no RetryAfter gives 1 min.
            // Exchange overwrites the pause, so the latest throttling reply wins even when it is
            // shorter.
            var retry = vendorException.RetryAfter ?? DefaultBackoff;
            var pauseTicks = _timeProvider.GetUtcNow().Add(Min(retry, MaxBackoff)).UtcTicks;
            Interlocked.Exchange(ref _throttledUntilTicks, pauseTicks);
            throw;
        }
    }

    /// <summary>Releases the gate that serializes token refreshes.</summary>
    public void Dispose() => _refreshGate.Dispose();

    private async Task<T> RunAuthorizedAsync<T>(
        Func<ApiSession, Task<T>> call,
        CancellationToken ct)
    {
        var connection = await ReadFreshAsync(ct).ConfigureAwait(false);
        try
        {
            // An Unauthorized reply gets exactly one refresh and one retry. A second Unauthorized
            // propagates, and a throttled retry still sets the pause in RunAsync.
            return await call(new ApiSession(connection.RealmId, connection.Tokens.AccessToken))
                .ConfigureAwait(false);
        }
        catch (VendorException exception) when (exception.Fault == VendorFault.Unauthorized)
        {
            // The token was revoked or rotated outside this caller's view; one refresh and
            // one retry either succeeds or shows the link is genuinely broken.
            var reauthorized = await RefreshAsync(connection.Tokens.AccessToken, ct).ConfigureAwait(false);
            return await call(new ApiSession(reauthorized.RealmId, reauthorized.Tokens.AccessToken))
                .ConfigureAwait(false);
        }
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right)
        => left < right ? left : right;

    private async Task<ActiveConnection> ReadFreshAsync(CancellationToken ct)
    {
        var connection = await _connections.ReadAsync(ct).ConfigureAwait(false)
                       ?? throw new NotConnectedException();
        // Example: a token expiring at T is used until just before T − 5 min; at exactly T − 5 min
        // or later it is refreshed first.
        if (connection.Tokens.AccessExpiresAt - RefreshMargin > _timeProvider.GetUtcNow())
        {
            return connection;
        }

        return await RefreshAsync(connection.Tokens.AccessToken, ct).ConfigureAwait(false);
    }

    private async Task<ActiveConnection> RefreshAsync(string staleAccessToken, CancellationToken ct)
    {
        // The try starts only after the gate is acquired, so a cancelled wait never releases a
        // gate it does not hold.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed while this one waited for the gate; its
            // tokens are used instead of spending the refresh token again.
            var latest = await _connections.ReadAsync(ct).ConfigureAwait(false)
                       ?? throw new NotConnectedException();
            // Any stored access token other than the stale one means another caller already
            // refreshed.
            if (!string.Equals(
                latest.Tokens.AccessToken, staleAccessToken, StringComparison.Ordinal))
            {
                return latest;
            }

            TokenSet tokens;
            try
            {
                // Only GrantRejected removes the connection. Every other vendor fault propagates
                // and leaves the stored tokens in place.
                tokens = await _oauth.RefreshAsync(latest.Tokens.RefreshToken, ct).ConfigureAwait(false);
            }
            catch (VendorException exception)
                when (exception.Fault == VendorFault.GrantRejected)
            {
                // Report the disconnect only when no other caller has refreshed the tokens
                // meanwhile; otherwise the newer stored connection wins.
                var lateRefresh = await _connections.ReadAsync(ct).ConfigureAwait(false);
                // If the record is gone, or still holds the rejected refresh token, the connection
                // is removed and reported as not connected.
                if (lateRefresh is not null &&
                    !string.Equals(
                        lateRefresh.Tokens.RefreshToken, latest.Tokens.RefreshToken, StringComparison.Ordinal))
                {
                    return lateRefresh;
                }

                _logger.LogWarning(
                    "QuickBooks Online refused the refresh token; the connection was removed");
                await _connections.RemoveAsync(ct).ConfigureAwait(false);
                throw new NotConnectedException();
            }

            // The with expression keeps the realm id and ConnectedAt, replacing only the tokens.
            var refreshed = latest with { Tokens = tokens };
            await _connections.SaveAsync(refreshed, ct).ConfigureAwait(false);
            return refreshed;
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
