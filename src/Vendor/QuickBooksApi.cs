using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>
/// The QuickBooks Online entity calls: query, read and write.
/// </summary>
public sealed class QuickBooksApi : IQuickBooksApi
{
    /// <summary>The longest request id this client sends.</summary>
    public const int MaxRequestIdLength = 50;

    // The API echoes fault codes as numeric strings; anything longer is a bad reply, not a code.
    private const int MaxVendorCodeLength = 16;
    /// <summary>
    /// Entity ids share this bound through IsEntityId.
    /// </summary>
    private const int MaxRealmIdLength = 32;

    private readonly VendorHttp _http;
    private readonly Uri _origin;

    /// <summary>Initializes a new instance over the shared <paramref name="http"/> chain.</summary>
    /// <param name="origin">The environment's API origin, from <see cref="IntuitEndpoints.ApiOrigin"/>.</param>
    public QuickBooksApi(VendorHttp http, Uri origin)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(origin);
        _http = http;
        _origin = origin;
    }

    /// <summary>Whether <paramref name="realmId"/> is a canonical realm id.</summary>
    /// <remarks>Digits only, 1 to 32 of them.</remarks>
    public static bool IsRealmId([NotNullWhen(true)] string? realmId) =>
        realmId is { Length: > 0 and <= MaxRealmIdLength } && realmId.All(char.IsAsciiDigit);

    /// <inheritdoc />
    public async Task<JsonObject?> QueryOneAsync(ApiSession session, QboEntity entity, string query,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentException.ThrowIfNullOrEmpty(query);

        // Build rejects a null session or a realm that is not all digits, and it escapes the query
        // text, so quotes and spaces in it are fine.
        var uri = Build(session, "query", [new KeyValuePair<string, string>("query", query)]);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);

        // SendAsync throws on anything but a fault-free 200 object, so root is never null here.
        var root = await SendAsync(request, session, ct).ConfigureAwait(false);

        // On 200 the results live at QueryResponse.<Entity>; zero matches is an empty result.
        // Only the first match is returned.
        var results = root["QueryResponse"]?[entity.Name] as JsonArray;
        // A first match that is not an object also yields null.
        return results is { Count: > 0 } ? results[0] as JsonObject : null;
    }

    /// <inheritdoc />
    public async Task<JsonObject> ReadAsync(ApiSession session, QboEntity entity, string id, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (!IsEntityId(id))
        {
            // A malformed id never reaches the URI.
            throw new ArgumentException("The id is not a QuickBooks id.", nameof(id));
        }

        // By now the id is digits only, so it cannot add path segments or a query.
        using var request = new HttpRequestMessage(HttpMethod.Get, Build(session, entity.Path + "/" + id, Array.Empty<KeyValuePair<string, string>>()));

        var root = await SendAsync(request, session, ct).ConfigureAwait(false);
        return Unwrap(root, entity);
    }

    /// <inheritdoc />
    public async Task<JsonObject> WriteAsync(ApiSession session, QboEntity entity, JsonObject body, string requestId,
        string? operation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(body);

        // For example, "inv-42" passes, while "inv_42" or 51 characters fails.
        if (string.IsNullOrEmpty(requestId) || requestId.Length > MaxRequestIdLength
            || !requestId.All(IsRequestIdChar))
        {
            throw new ArgumentException(
                $"The request id must be 1 to {MaxRequestIdLength} letters, digits or hyphens.",
                nameof(requestId));
        }

        // The capacity covers requestid and the optional operation. Build appends minorversion.
        var query = new List<KeyValuePair<string, string>>(2)
        {
            new("requestid", requestId)
        };
        // A null operation leaves the parameter out entirely, while an empty string still sends
        // "operation=".
        if (operation is not null)
        {
            query.Add(new KeyValuePair<string, string>("operation", operation));
        }

        var uri = Build(session, entity.Path, query);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };

        var root = await SendAsync(request, session, ct).ConfigureAwait(false);
        return Unwrap(root, entity);
    }

    /// <summary>Whether <paramref name="id"/> is a canonical entity id, which has a realm id's shape.</summary>
    internal static bool IsEntityId([NotNullWhen(true)] string? id) => IsRealmId(id);

    private Uri Build(ApiSession session, string resource, IEnumerable<KeyValuePair<string, string>> query)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The realm is embedded into a URI, so it must pass the canonical digits check here rather
        // than relying on its source.
        if (!IsRealmId(session.RealmId))
        {
            throw new ArgumentException("The realm id is not valid.", nameof(session));
        }

        // The minor version goes last, and every value is escaped.
        var all = query.Append(new KeyValuePair<string, string>("minorversion", IntuitEndpoints.MinorVersion))
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));

        // For example, realm "123" with resource "customer/7" gives
        // ".../v3/company/123/customer/7?minorversion=75".
        return new Uri(_origin, $"v3/company/{session.RealmId}/{resource}?{string.Join('&', all)}");
    }

    private async Task<JsonObject> SendAsync(HttpRequestMessage request, ApiSession session, CancellationToken ct)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        var (status, body, retryAfter) = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is parsed before the status check so a fault code can be read from error
        // replies.
        var root = Parse(body);

        if (status == HttpStatusCode.OK && root is not null && root["Fault"] is null)
        {
            return root;
        }

        var vendorCode = ReadFaultCode(root);
        // Only a 429 carries the Retry-After window. A 200 whose body holds a Fault lands on
        // Rejected.
        throw (int)status switch
        {
            >= 500 => new VendorException(VendorFault.ServerError, vendorCode),
            (int)HttpStatusCode.TooManyRequests => new VendorException(VendorFault.Throttled, vendorCode, retryAfter),
            (int)HttpStatusCode.Unauthorized => new VendorException(VendorFault.Unauthorized, vendorCode),
            // An unreadable body on a 200 is an invalid reply; a fault-shaped one is a rejected call.
            (int)HttpStatusCode.OK when root is null => new VendorException(VendorFault.InvalidReply),
            _ => new VendorException(VendorFault.Rejected, vendorCode),
        };
    }

    private static JsonObject? Parse(byte[] body)
    {
        // An empty body would make the parser throw, so it maps straight to null.
        if (body.Length == 0)
        {
            return null;
        }

        try
        {
            // A valid array or scalar also yields null, which is treated like an unreadable body.
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The first Fault.Error[].code, when the API gave one. It is a short numeric string; anything
    // longer is a bad reply rather than a code.
    private static string? ReadFaultCode(JsonObject? root)
    {
        var code = (root?["Fault"]?["Error"] as JsonArray) is { Count: > 0 } errors
            && (errors[0]?["code"] as JsonValue is { } value)
            && value.TryGetValue<string>(out var text)
                ? text
                : null;
        // For example, "6240" is kept, while "ABC" or a 17-digit code becomes null.
        return code is { Length: > 0 and <= MaxVendorCodeLength } && code.All(char.IsAsciiDigit) ? code : null;
    }

    // Every entity call returns its entity under a key of the same name. A reply that lacks it is
    // not a reply this code can use.
    private static JsonObject Unwrap(JsonObject root, QboEntity entity)
    {
        // A body without a canonical Id is refused, so callers can rely on Id being digits.
        if (root[entity.Name] is JsonObject entityBody && IsEntityId(QboFields.Text(entityBody, QboFields.Id)))
        {
            return entityBody;
        }

        throw new VendorException(VendorFault.InvalidReply);
    }

    /// <summary>
    /// Only ASCII is allowed, so a letter such as 'é' is rejected.
    /// </summary>
    private static bool IsRequestIdChar(char character) => char.IsAsciiLetterOrDigit(character) || character == '-';
}
