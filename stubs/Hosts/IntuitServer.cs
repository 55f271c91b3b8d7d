// Stand-in for Intuit's servers: the OAuth consent step, the token and revoke endpoints and the
// QuickBooks Online v3 entity API (query, read, create, sparse update, void) of one company, held in
// memory and served as an in-process HTTP handler. Used by the example host and the tests, never by
// the plug-in, which reaches it only through the panel's transport.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace Hostpanel.Hosts;

/// <summary>Intuit's identity service and one QuickBooks Online company, in memory.</summary>
public sealed partial class IntuitServer : HttpMessageHandler
{
    private const string Scope = "com.intuit.quickbooks.accounting";

    /// <summary>The API's resource paths and the entity names they hold.</summary>
    private static readonly Dictionary<string, string> Entities = new(StringComparer.Ordinal)
    {
        ["customer"] = "Customer",
        ["invoice"] = "Invoice",
        ["payment"] = "Payment",
        ["refundreceipt"] = "RefundReceipt",
    };

    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly Uri _redirectUri;
    private readonly string _realmId;
    private readonly Lock _gate = new();
    private readonly HashSet<string> _codes = [];
    private readonly Dictionary<string, List<JsonObject>> _books = Entities.Values.ToDictionary(name => name, _ => new List<JsonObject>());
    private readonly Dictionary<string, JsonObject> _replies = [];
    private string? _accessToken;
    private string? _refreshToken;
    private int _lastId;

    /// <summary>The company <paramref name="realmId"/>, reachable by the app with these credentials.</summary>
    public IntuitServer(string clientId, string clientSecret, Uri redirectUri, string realmId)
    {
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        ArgumentException.ThrowIfNullOrEmpty(clientSecret);
        ArgumentNullException.ThrowIfNull(redirectUri);
        ArgumentException.ThrowIfNullOrEmpty(realmId);
        _clientId = clientId;
        _clientSecret = clientSecret;
        _redirectUri = redirectUri;
        _realmId = realmId;
    }

    /// <summary>
    /// The merchant at the consent page the plug-in sent them to: approves, or refuses. Gives the
    /// address the browser is sent back to.
    /// </summary>
    public Uri Consent(Uri consentAddress, bool approve)
    {
        ArgumentNullException.ThrowIfNull(consentAddress);
        var query = HttpUtility.ParseQueryString(consentAddress.Query);
        if (query["client_id"] != _clientId || query["response_type"] != "code" || query["scope"] != Scope
            || query["redirect_uri"] != _redirectUri.AbsoluteUri)
        {
            throw new ArgumentException("The consent address does not match the app.", nameof(consentAddress));
        }

        var state = Uri.EscapeDataString(query["state"] ?? string.Empty);
        var back = "error=access_denied&state=" + state;
        if (approve)
        {
            var code = NewSecret();
            lock (_gate)
            {
                _codes.Add(code);
            }

            back = "code=" + code + "&state=" + state + "&realmId=" + _realmId;
        }

        return new UriBuilder(_redirectUri) { Query = back }.Uri;
    }

    /// <summary>Every entity the company holds, by entity name.</summary>
    public JsonObject Books()
    {
        lock (_gate)
        {
            var books = new JsonObject();
            foreach (var (name, entities) in _books)
            {
                books[name] = new JsonArray(entities.Select(entity => (JsonNode)entity.DeepClone()).ToArray());
            }

            return books;
        }
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri ?? throw new ArgumentException("The request has no address.", nameof(request));
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        (HttpStatusCode Status, JsonObject Body) reply;
        lock (_gate)
        {
            reply = (uri.Host, uri.AbsolutePath) switch
            {
                ("oauth.platform.intuit.com", "/oauth2/v1/tokens/bearer") when request.Method == HttpMethod.Post => Token(request, body),
                ("developer.api.intuit.com", "/v2/oauth2/tokens/revoke") when request.Method == HttpMethod.Post => Revoke(request, body),
                ("quickbooks.api.intuit.com" or "sandbox-quickbooks.api.intuit.com", _) => Api(request, uri, body),
                _ => (HttpStatusCode.NotFound, Fault("Not found", "404")),
            };
        }

        return new HttpResponseMessage(reply.Status)
        {
            Content = new StringContent(reply.Body.ToJsonString(), Encoding.UTF8, "application/json"),
            RequestMessage = request,
        };
    }

    private (HttpStatusCode, JsonObject) Token(HttpRequestMessage request, string body)
    {
        if (!IsApp(request))
        {
            return (HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "invalid_client" });
        }

        // A code is good once, and only with the redirect address it was issued for; a refresh token
        // only while it is the grant's current one.
        var form = HttpUtility.ParseQueryString(body);
        // In this stub, authorization codes stay valid until used, with no time limit; Intuit's
        // own codes lapse shortly after consent.
        var granted = form["grant_type"] switch
        {
            "authorization_code" => form["redirect_uri"] == _redirectUri.AbsoluteUri && _codes.Remove(form["code"] ?? string.Empty),
            "refresh_token" => _refreshToken is not null && form["refresh_token"] == _refreshToken,
            _ => false,
        };
        if (!granted)
        {
            return (HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_grant" });
        }

        // New tokens replace the old ones, which stop working.
        _accessToken = NewSecret();
        _refreshToken = NewSecret();
        // In this stub, expires_in is only reported and a token's age is never checked, so an
        // access token works until it is replaced or revoked; Intuit refuses one that has expired.
        return (HttpStatusCode.OK, new JsonObject
        {
            ["token_type"] = "bearer",
            ["access_token"] = _accessToken,
            ["refresh_token"] = _refreshToken,
            ["expires_in"] = 3600,
            ["x_refresh_token_expires_in"] = 8726400,
        });
    }

    private (HttpStatusCode, JsonObject) Revoke(HttpRequestMessage request, string body)
    {
        if (!IsApp(request))
        {
            return (HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "invalid_client" });
        }

        var token = JsonNode.Parse(body)?["token"]?.GetValue<string>();
        if (token is null || (token != _refreshToken && token != _accessToken))
        {
            return (HttpStatusCode.BadRequest, new JsonObject { ["error"] = "invalid_request" });
        }

        _accessToken = null;
        _refreshToken = null;
        return (HttpStatusCode.OK, new JsonObject());
    }

    private bool IsApp(HttpRequestMessage request) =>
        request.Headers.Authorization is { Scheme: "Basic", Parameter: { } credentials }
        && credentials == Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret));

    private (HttpStatusCode, JsonObject) Api(HttpRequestMessage request, Uri uri, string body)
    {
        // The path is /v3/company/{realm}/{resource}[/{id}].
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (_accessToken is null || request.Headers.Authorization is not { Scheme: "Bearer" } bearer
            || bearer.Parameter != _accessToken || segments is not ["v3", "company", var realm, ..] || realm != _realmId)
        {
            return (HttpStatusCode.Unauthorized, Fault("AuthenticationFailed", "3200"));
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        if (segments is [.., "query"] && request.Method == HttpMethod.Get)
        {
            return Query(query["query"] ?? string.Empty);
        }

        // Only four entity types are served here; any other resource gets a 400, though Intuit
        // serves many more.
        if (segments.Length < 4 || !Entities.TryGetValue(segments[3], out var name))
        {
            return (HttpStatusCode.BadRequest, Fault("Unsupported resource", "4000"));
        }

        if (segments.Length == 5 && request.Method == HttpMethod.Get)
        {
            return Find(name, segments[4]) is { } found
                ? (HttpStatusCode.OK, new JsonObject { [name] = found.DeepClone() })
                : (HttpStatusCode.BadRequest, Fault("Object Not Found", "610"));
        }

        if (segments.Length != 4 || request.Method != HttpMethod.Post || JsonNode.Parse(body) is not JsonObject entity)
        {
            return (HttpStatusCode.BadRequest, Fault("Request has invalid or unsupported property", "2010"));
        }

        // A request id that has written before answers that first reply and writes nothing again; a
        // refused write wrote nothing, so only a success is kept.
        var requestId = query["requestid"];
        if (requestId is not null && _replies.TryGetValue(requestId, out var first))
        {
            return (HttpStatusCode.OK, (JsonObject)first.DeepClone());
        }

        var reply = entity["Id"] is null ? Create(name, entity) : Update(name, entity, query["operation"]);
        if (requestId is not null && reply.Item1 == HttpStatusCode.OK)
        {
            _replies[requestId] = (JsonObject)reply.Item2.DeepClone();
        }

        return reply;
    }

    private (HttpStatusCode, JsonObject) Query(string text)
    {
        // This stub understands only select * from Entity where DocNumber = 'value'. Intuit's
        // query language takes other filters and clauses, and its QueryResponse also carries
        // startPosition and maxResults, which this stub leaves out.
        var match = DocNumberQuery().Match(text);
        if (!match.Success || !_books.TryGetValue(match.Groups[1].Value, out var entities))
        {
            return (HttpStatusCode.BadRequest, Fault("QueryParserError", "4000"));
        }

        var found = entities.Where(entity => Text(entity, "DocNumber") == match.Groups[2].Value).Select(entity => (JsonNode)entity.DeepClone()).ToArray();
        var result = new JsonObject();
        if (found.Length > 0)
        {
            result[match.Groups[1].Value] = new JsonArray(found);
        }

        return (HttpStatusCode.OK, new JsonObject { ["QueryResponse"] = result });
    }

    private (HttpStatusCode, JsonObject) Create(string name, JsonObject entity)
    {
        // Every reference must name an entity the company holds.
        if (name != "Customer" && Find("Customer", Text(entity["CustomerRef"], "value")) is null)
        {
            return (HttpStatusCode.BadRequest, Fault("Invalid Reference Id: the customer does not exist", "2500"));
        }

        var linked = new List<(JsonObject Invoice, decimal Amount)>();
        if (name == "Payment")
        {
            foreach (var line in Lines(entity))
            {
                foreach (var txn in line["LinkedTxn"]?.AsArray() ?? [])
                {
                    if (Find("Invoice", Text(txn, "TxnId")) is not { } invoice)
                    {
                        return (HttpStatusCode.BadRequest, Fault("Invalid Reference Id: the invoice does not exist", "2500"));
                    }

                    linked.Add((invoice, Amount(line)));
                }
            }
        }

        _lastId++;
        entity["Id"] = _lastId.ToString(CultureInfo.InvariantCulture);
        entity["SyncToken"] = "0";
        if (name is "Invoice" or "RefundReceipt")
        {
            entity["TotalAmt"] = Lines(entity).Sum(Amount);
        }

        if (name == "Invoice")
        {
            entity["Balance"] = entity["TotalAmt"]!.GetValue<decimal>();
        }

        // A payment lowers the balance of each invoice it is applied to.
        foreach (var (invoice, amount) in linked)
        {
            invoice["Balance"] = invoice["Balance"]!.GetValue<decimal>() - amount;
        }

        _books[name].Add(entity);
        return (HttpStatusCode.OK, new JsonObject { [name] = entity.DeepClone() });
    }

    private (HttpStatusCode, JsonObject) Update(string name, JsonObject changes, string? operation)
    {
        if (Find(name, Text(changes, "Id")) is not { } current)
        {
            return (HttpStatusCode.BadRequest, Fault("Object Not Found", "610"));
        }

        if (Text(changes, "SyncToken") != Text(current, "SyncToken"))
        {
            return (HttpStatusCode.BadRequest, Fault("Stale Object Error", "5010"));
        }

        if (operation == "void" && name == "Invoice")
        {
            // A voided invoice is kept, with every amount zeroed.
            foreach (var line in Lines(current))
            {
                line["Amount"] = 0m;
            }

            current["TotalAmt"] = 0m;
            current["Balance"] = 0m;
            current["PrivateNote"] = "Voided";
        }
        else if (operation is not null)
        {
            return (HttpStatusCode.BadRequest, Fault("Unsupported operation", "2010"));
        }
        else
        {
            // A sparse update replaces each member it names; a collection such as Line is replaced whole.
            foreach (var (member, value) in changes.Where(pair => pair.Key is not ("sparse" or "Id" or "SyncToken")).ToList())
            {
                current[member] = value?.DeepClone();
            }

            if (name == "Invoice")
            {
                var paid = current["TotalAmt"]!.GetValue<decimal>() - current["Balance"]!.GetValue<decimal>();
                current["TotalAmt"] = Lines(current).Sum(Amount);
                current["Balance"] = current["TotalAmt"]!.GetValue<decimal>() - paid;
            }
        }

        current["SyncToken"] = (int.Parse(Text(current, "SyncToken")!, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
        return (HttpStatusCode.OK, new JsonObject { [name] = current.DeepClone() });
    }

    private JsonObject? Find(string name, string? id) => _books[name].FirstOrDefault(entity => id is not null && Text(entity, "Id") == id);

    private static IEnumerable<JsonObject> Lines(JsonObject entity) => (entity["Line"] as JsonArray ?? []).OfType<JsonObject>();

    private static decimal Amount(JsonObject line) => line["Amount"]?.GetValue<decimal>() ?? 0m;

    private static string? Text(JsonNode? node, string name) => node?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static JsonObject Fault(string message, string code) => new()
    {
        ["Fault"] = new JsonObject
        {
            ["Error"] = new JsonArray(new JsonObject { ["Message"] = message, ["code"] = code }),
            ["type"] = "ValidationFault",
        },
    };

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    [GeneratedRegex(@"^select \* from (\w+) where DocNumber = '([^']*)'$", RegexOptions.IgnoreCase)]
    private static partial Regex DocNumberQuery();
}
