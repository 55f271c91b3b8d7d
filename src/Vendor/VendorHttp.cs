using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>
/// The one place a request leaves for <c>intuit.com</c>: through <see cref="IPanelTransport"/>, bound
/// to that host and that host alone, and read under a byte ceiling. A redirect the caller did not
/// ask for is a failure, never a second request.
/// </summary>
public sealed class VendorHttp
{
    /// <summary>
    /// 512 KiB, that is 524,288 bytes. A larger body is read as an invalid reply, not a truncated
    /// one.
    /// </summary>
    private const int MaxBodyBytes = 512 * 1024;

    private readonly IPanelTransport _transport;
    private readonly PluginHttp _http;
    private readonly TimeSpan _timeout;
    private readonly TimeProvider _timeProvider;

    public VendorHttp(IPanelTransport transport, TimeProvider timeProvider, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        _transport = transport;
        _http = new PluginHttp(timeProvider);
        _timeProvider = timeProvider;
        _timeout = timeout;
    }

    /// <summary>
    /// Sends <paramref name="request"/> and returns its status, its body, and how long the vendor
    /// asked to be left alone. The address inside <paramref name="request"/> decides the host; no
    /// token is ever placed in it.
    /// </summary>
    public async Task<(HttpStatusCode Status, byte[] Body, TimeSpan? RetryAfter)> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var origin = request.RequestUri ?? throw new ArgumentException("The request has no address.", nameof(request));
        try
        {
            using var client = _transport.CreateClient();
            using var response = await _http.SendAsync(client, request, _timeout, ct).ConfigureAwait(false);
            // This check runs before the body is read, so a reply that ended on a host other than
            // the one the request named is never read.
            PluginHttp.EnsureFinalHost(response, origin);
            var body = await _http.ReadBoundedAsync(response, MaxBodyBytes, _timeout, ct).ConfigureAwait(false);
            return (response.StatusCode, body, ReadRetryAfter(response));
        }
        catch (PluginHttpException ex) when (ex.Fault is PluginHttpFault.RedirectUnsupported or PluginHttpFault.BodyTooLarge)
        {
            // Carries no URL and no header.
            throw new VendorException(VendorFault.InvalidReply, null, null);
        }
        catch (PluginHttpException)
        {
            // Any other transport fault counts as unreachable. The filtered catch above must stay
            // first, or redirects and oversized bodies would land here too.
            throw new VendorException(VendorFault.Unreachable, null, null);
        }
        catch (HttpRequestException)
        {
            throw new VendorException(VendorFault.Unreachable, null, null);
        }
    }

    private TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        // Retry-After comes either as a delta or as a date. A date is turned into a wait against
        // the injected clock, so a date 30 s ahead gives 30 s.
        var wait = header?.Delta
                   ?? (header?.Date is { } at ? at - _timeProvider.GetUtcNow() : (TimeSpan?)null);
        // A missing, zero or negative wait gives null, so a date already past asks for no delay.
        return wait > TimeSpan.Zero ? wait : null;
    }
}
