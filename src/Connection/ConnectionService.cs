/*
 * Links one QuickBooks Online company through the authorization-code flow. StartAsync records a
 * one-time state value in OAuthStateStore and builds the consent address around it. CompleteAsync
 * redeems that state before it trusts any other callback parameter, then exchanges the code for
 * tokens and saves them through ConnectionStore. DisconnectAsync and DescribeAsync work on the
 * same single stored connection. A state that StartAsync never issued, or one that was already
 * redeemed or has expired, ends in InvalidRequest.
 */
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;

/// <summary>
/// Runs the authorization-code flow: issues the consent-page address, then exchanges the
/// returned code and stores the company.
/// </summary>
public sealed class ConnectionService
{
    /// <summary>
    /// Longer codes are rejected as InvalidRequest without contacting the vendor.
    /// </summary>
    private const int MaxCodeLength = 2048;

    private readonly ConnectionStore _connections;
    private readonly OAuthStateStore _states;
    private readonly IIntuitOAuthClient _oauth;
    private readonly string _clientId;
    private readonly Uri _redirectUri;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    public ConnectionService(
        ConnectionStore connections,
        OAuthStateStore states,
        IIntuitOAuthClient oauth,
        string clientId,
        Uri redirectUri,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(states);
        ArgumentNullException.ThrowIfNull(oauth);
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        ArgumentNullException.ThrowIfNull(redirectUri);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _connections = connections;
        _states = states;
        _oauth = oauth;
        _clientId = clientId;
        _redirectUri = redirectUri;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Issues a consent-page address carrying a fresh state value.</summary>
    public async Task<Uri> StartAsync(CancellationToken ct)
    {
        var state = await _states.IssueAsync(ct).ConfigureAwait(false);
        var query = string.Join(
            '&',
            new[]
            {
                ("client_id", _clientId),
                ("response_type", "code"),
                ("scope", IntuitEndpoints.AccountingScope),
                ("redirect_uri", _redirectUri.AbsoluteUri),
                ("state", state),
            }
            .Select(pair => pair.Item1 + '=' + Uri.EscapeDataString(pair.Item2)));

        // Setting Query replaces any query already on the authorize endpoint rather than appending
        // to it.
        return new UriBuilder(IntuitEndpoints.Authorize) { Query = query }.Uri;
    }

    /// <summary>Finishes the flow for the grant code the merchant returned.</summary>
    public async Task<ConnectOutcome> CompleteAsync(
        string? code, string? state, string? realmId, string? error, CancellationToken ct)
    {
        // The state is consumed before anything else is checked, so any callback uses it up, even
        // a declined or malformed one. Replaying the same callback then yields InvalidRequest.
        if (!await _states.ConsumeAsync(state, ct).ConfigureAwait(false))
        {
            return ConnectOutcome.InvalidRequest;
        }
        // The vendor's error is honoured only after the state proves this server started the
        // attempt.
        if (error is not null)
        {
            return ConnectOutcome.Declined;
        }
        // These checks run after the state is spent, so a malformed callback cannot be retried;
        // the merchant has to start a new attempt.
        if (string.IsNullOrEmpty(code) || code.Length > MaxCodeLength || !QuickBooksApi.IsRealmId(realmId))
        {
            return ConnectOutcome.InvalidRequest;
        }

        TokenSet tokens;
        try
        {
            tokens = await _oauth.ExchangeCodeAsync(code, ct).ConfigureAwait(false);
        }
        catch (VendorException exception)
        {
            // Only the fault is logged, never the code.
            _logger.LogWarning(
                "QuickBooks Online refused the authorization code ({Fault})", exception.Fault);
            return ConnectOutcome.ExchangeFailed;
        }

        // ConnectionStore keeps a single fixed key, so linking a company replaces any company
        // linked before.
        await _connections.SaveAsync(new ActiveConnection(realmId, tokens, _timeProvider.GetUtcNow()), ct)
            .ConfigureAwait(false);
        _logger.LogInformation("QuickBooks Online company connected");
        return ConnectOutcome.Connected;
    }

    /// <summary>
    /// Forgets the linked company. The vendor is told to revoke its tokens too, but an
    /// unreachable vendor does not keep the local connection around.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct)
    {
        var active = await _connections.ReadAsync(ct).ConfigureAwait(false);
        if (active is not null)
        {
            try
            {
                // Only VendorException is caught here; any other failure propagates and leaves the
                // stored connection in place.
                await _oauth.RevokeAsync(active.Tokens.RefreshToken, ct).ConfigureAwait(false);
            }
            catch (VendorException exception)
            {
                _logger.LogWarning(
                    "QuickBooks Online did not confirm the token revocation ({Fault})", exception.Fault);
            }
        }

        // Removal also runs when nothing was linked, so calling disconnect again is harmless.
        await _connections.RemoveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>What the merchant page shows, without exposing any credential.</summary>
    public async Task<ConnectionView> DescribeAsync(CancellationToken ct)
    {
        var active = await _connections.ReadAsync(ct).ConfigureAwait(false);
        // ReconnectBy is the refresh token's expiry, so the page can show a deadline without
        // exposing any token.
        return active is null
            ? new ConnectionView(false, null, null, null)
            : new ConnectionView(
                true, active.RealmId, active.ConnectedAt, active.Tokens.RefreshExpiresAt);
    }
}
