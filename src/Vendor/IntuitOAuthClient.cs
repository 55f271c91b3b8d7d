/*
 * Turns Intuit identity calls into token sets or typed faults. ExchangeCodeAsync and RefreshAsync
 * differ only in their form fields; both go through RequestTokensAsync, which posts to the token
 * endpoint with the app's Basic credentials, maps each non-200 status to a VendorFault, and on 200
 * reads and bounds both tokens and both lifetimes. Lifetimes arrive as seconds and are turned into
 * absolute expiry times from the injected clock. RevokeAsync posts a JSON body to the revoke
 * endpoint and looks only at the status. No call changes instance state, so one instance can serve
 * concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>The Intuit identity calls: authorisation-code exchange, renewal and revocation.</summary>
public sealed class IntuitOAuthClient : IIntuitOAuthClient
{
    /// <summary>
    /// An empty token or one over this many characters makes the whole reply an InvalidReply rather
    /// than being stored.
    /// </summary>
    private const int MaxTokenLength = 4096;

    // Zero would store a dead grant; anything past about five years of seconds is a bad reply,
    // not a long grant.
    private const long MaxLifetimeSeconds = 158112000;

    private readonly VendorHttp _http;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly Uri _redirectUri;
    private readonly Uri _tokenEndpoint;
    private readonly Uri _revokeEndpoint;
    private readonly TimeProvider _timeProvider;

    /// <summary>Initializes a new instance over the shared <paramref name="http"/> chain.</summary>
    public IntuitOAuthClient(VendorHttp http, string clientId, string clientSecret, Uri redirectUri,
        Uri tokenEndpoint, Uri revokeEndpoint, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        ArgumentException.ThrowIfNullOrEmpty(clientSecret);
        ArgumentNullException.ThrowIfNull(redirectUri);
        ArgumentNullException.ThrowIfNull(tokenEndpoint);
        ArgumentNullException.ThrowIfNull(revokeEndpoint);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _http = http;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _redirectUri = redirectUri;
        _tokenEndpoint = tokenEndpoint;
        _revokeEndpoint = revokeEndpoint;
        _timeProvider = timeProvider;
    }

    /// <inheritdoc />
    public Task<TokenSet> ExchangeCodeAsync(string code, CancellationToken ct)
    {
        // An empty code is rejected here, before any request is built or sent.
        ArgumentException.ThrowIfNullOrEmpty(code);
        return RequestTokensAsync(
        [
            new KeyValuePair<string, string>("grant_type", "authorization_code"),
            new KeyValuePair<string, string>("code", code),
            new KeyValuePair<string, string>("redirect_uri", _redirectUri.AbsoluteUri)
        ], ct);
    }

    /// <inheritdoc />
    public Task<TokenSet> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(refreshToken);
        return RequestTokensAsync(
        [
            new KeyValuePair<string, string>("grant_type", "refresh_token"),
            new KeyValuePair<string, string>("refresh_token", refreshToken)
        ], ct);
    }

    /// <inheritdoc />
    public async Task RevokeAsync(string refreshToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(refreshToken);

        using var request = new HttpRequestMessage(HttpMethod.Post, _revokeEndpoint)
        {
            Content = JsonContent(new JsonObject { ["token"] = refreshToken })
        };
        // Revocation needs the same Basic client credentials as the token calls, even though its
        // body is JSON rather than a form.
        Authorize(request);

        var (status, _, _) = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // Only 200 counts as success; a 204, for example, falls through FaultOf to Rejected. The
        // reply body is never read.
        if (status != HttpStatusCode.OK)
        {
            throw new VendorException(FaultOf(status));
        }
    }

    private async Task<TokenSet> RequestTokensAsync(IEnumerable<KeyValuePair<string, string>> form,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _tokenEndpoint)
        {
            Content = new FormUrlEncodedContent(form)
        };
        Authorize(request);

        var (status, body, retryAfter) = await _http.SendAsync(request, ct).ConfigureAwait(false);

        // A 400 is ambiguous on its own: bad client credentials and a bad authorisation code both
        // come back this way. Intuit names the difference in the body.
        if (status == HttpStatusCode.BadRequest)
        {
            // retryAfter is passed on even here, so a 400 that carried a Retry-After header keeps
            // it.
            throw new VendorException(IsInvalidGrant(body) ? VendorFault.GrantRejected : VendorFault.Rejected,
                null, retryAfter);
        }
        // For example, a 401 becomes GrantRejected, a 429 Throttled and a 503 ServerError, each
        // keeping any Retry-After window.
        if (status != HttpStatusCode.OK)
        {
            throw new VendorException(FaultOf(status), null, retryAfter);
        }

        return ReadTokens(body);
    }

    // Intuit returns `error: "invalid_grant"` when the code or refresh token is dead. Parsing is
    // best-effort and never throws: a missing or malformed error field simply means not invalid_grant.
    private static bool IsInvalidGrant(byte[] body)
    {
        try
        {
            // An error field that is missing, a number, or any string other than invalid_grant
            // gives false, and so a plain Rejected fault.
            return JsonNode.Parse(body) is JsonObject root
                && root["error"] is JsonValue error
                && error.TryGetValue<string>(out var value)
                && string.Equals(value, "invalid_grant", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private TokenSet ReadTokens(byte[] body)
    {
        JsonObject? root;
        try
        {
            // Valid JSON that is not an object, such as an array, leaves root null; ReadToken then
            // throws InvalidReply, so both shapes end the same way.
            root = JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            throw new VendorException(VendorFault.InvalidReply);
        }

        var accessToken = ReadToken(root, "access_token");
        var refreshToken = ReadToken(root, "refresh_token");

        // The clock is read once so both expiries share one base: at 12:00 with expires_in 3600,
        // the access token expires at 13:00.
        var now = _timeProvider.GetUtcNow();
        var accessExpiresAt = now.AddSeconds(ReadLifetime(root, "expires_in"));
        var refreshExpiresAt = now.AddSeconds(ReadLifetime(root, "x_refresh_token_expires_in"));

        return new TokenSet(accessToken, refreshToken, accessExpiresAt, refreshExpiresAt);
    }

    private static string ReadToken(JsonObject? root, string name)
    {
        // A token sent as a JSON number rather than a string reads as null and is rejected below.
        var token = root?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
        if (string.IsNullOrEmpty(token) || token.Length > MaxTokenLength)
        {
            throw new VendorException(VendorFault.InvalidReply);
        }
        return token;
    }

    private static long ReadLifetime(JsonObject? root, string name)
    {
        // -1 stands for absent or unreadable, such as a lifetime sent as the string "3600", and is
        // caught by the <= 0 check.
        var seconds = root?[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number : -1;
        if (seconds <= 0 || seconds > MaxLifetimeSeconds)
        {
            throw new VendorException(VendorFault.InvalidReply);
        }
        return seconds;
    }

    // The app's own credentials are the Basic authoriser.
    private void Authorize(HttpRequestMessage request)
    {
        // The client id and secret are joined with a colon, UTF-8 encoded and Base64 encoded, as
        // HTTP Basic authentication requires.
        var pair = Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(pair));
        // Every call asks for JSON, which both IsInvalidGrant and ReadTokens parse.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Only revocation uses this; the token calls send form-encoded bodies.
    /// </summary>
    private static StringContent JsonContent(JsonObject body) =>
        new(body.ToJsonString(), Encoding.UTF8, "application/json");

    // Shared by both calls.
    private static VendorFault FaultOf(HttpStatusCode status) => (int)status switch
    {
        >= 500 => VendorFault.ServerError,
        (int)HttpStatusCode.TooManyRequests => VendorFault.Throttled,
        (int)HttpStatusCode.Unauthorized => VendorFault.GrantRejected,
        _ => VendorFault.Rejected,
    };
}
