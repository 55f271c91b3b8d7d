/*
 * Drives the QuickBooks Online plug-in the way the panel would, for tests. Each Harness wires the
 * plug-in to an in-memory store, a panel document set and an `IntuitServer`, reached through a
 * `PanelTransport` whose `Front` handler can answer first. Tests use helpers in a fixed order:
 * `ConnectAsync` (start, consent, callback), then `MapAsync`, then `EventAsync` or admin calls.
 * They then read results back from the admin rows and from `Intuit.Books()`. `Intercept` is shared
 * state that tests swap mid-test to make chosen requests fail.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Hostpanel.Hosts;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Settings;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Tests;

/// <summary>
/// The plug-in as the panel runs it: built through its public constructor (or, given a clock, the
/// internal one over the same real vendor clients) with the stand-in store, panel documents and Intuit.
/// </summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// These credentials and the redirect go both into the plug-in configuration and into
    /// `IntuitServer`, so the consent and token exchange only succeed because both sides hold the
    /// same values.
    /// </summary>
    public const string RealmId = "4620816365186742";
    public const string ClientId = "AB0123456789clientid";
    public const string ClientSecret = "secret0123456789";
    public const string Verifier = "verifier-token";
    public static readonly Uri Redirect = new("https://panel.test/plugins/qbo/callback");

    /// <summary>
    /// A null `verifier` leaves the webhook token setting unset, which the webhook tests rely on. A
    /// clock switches to the internal constructor so time-dependent code follows the fake clock.
    /// </summary>
    public Harness(string? verifier = Verifier, FakeTimeProvider? clock = null)
    {
        // Keys go through `SettingKeys.PathOf`, so the plug-in reads them exactly as it would from
        // panel configuration, and the environment is always sandbox.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            [SettingKeys.PathOf(SettingKeys.ClientId)] = ClientId,
            [SettingKeys.PathOf(SettingKeys.ClientSecret)] = ClientSecret,
            [SettingKeys.PathOf(SettingKeys.RedirectUri)] = Redirect.AbsoluteUri,
            [SettingKeys.PathOf(SettingKeys.WebhookVerifierToken)] = verifier,
            [SettingKeys.PathOf(SettingKeys.Environment)] = SettingKeys.SandboxValue,
        }).Build();
        Intuit = new IntuitServer(ClientId, ClientSecret, Redirect, RealmId);
        // All vendor traffic passes through `Front` before reaching `Intuit`, which is what lets
        // `Intercept` fault single requests.
        Transport = new PanelTransport(new Front(this));
        // Given a clock, the store shares it, so stored times and the plug-in's times come from
        // the same source.
        Store = clock is null ? new MemoryPluginStore() : new MemoryPluginStore(clock);
        if (clock is null)
        {
            // Without a clock the public constructor builds its own vendor clients from
            // `configuration` and `Transport`.
            Plugin = new QuickBooksOnlinePlugin(configuration, Store, Transport, NullLogger<QuickBooksOnlinePlugin>.Instance);
            return;
        }

        // Settings are read from the same configuration, so this path differs from the public one
        // only in the clock it is given.
        var settings = SettingsReader.Read(configuration);
        var http = new VendorHttp(Transport, clock, TimeSpan.FromSeconds(20));
        // The OAuth client and the API share one `VendorHttp` over `Transport`, so `Intercept`
        // reaches token and data calls alike.
        Plugin = new QuickBooksOnlinePlugin(settings, Store,
            new IntuitOAuthClient(http, ClientId, ClientSecret, Redirect, IntuitEndpoints.Token, IntuitEndpoints.Revoke, clock),
            new QuickBooksApi(http, IntuitEndpoints.ApiOrigin(settings.Environment)), clock, NullLogger.Instance);
    }

    public IntuitServer Intuit { get; }

    public PanelTransport Transport { get; }

    public MemoryPluginStore Store { get; }

    /// <summary>
    /// Passed as the call host and filled by `EventAsync`, so the plug-in can read back the
    /// documents that events name.
    /// </summary>
    public PanelBillingDocuments Panel { get; } = new();

    public QuickBooksOnlinePlugin Plugin { get; }

    /// <summary>Answers in place of Intuit whenever it gives a reply.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage?> Intercept { get; set; } = _ => null;

    /// <summary>
    /// Admin calls differ from `CallAsync` only in the fixed area; `route` stays a template such as
    /// "/clients/{clientId}/invoices", and the id travels separately.
    /// </summary>
    public Task<PluginReply> AdminAsync(PluginRouteMethod method, string route, string? body = null, int? clientId = null) =>
        CallAsync(PluginArea.Admin, method, route, body, clientId: clientId);

    public Task<PluginReply> CallAsync(PluginArea area, PluginRouteMethod method, string route, string? body = null,
        IReadOnlyDictionary<string, string>? query = null, IReadOnlyDictionary<string, string>? headers = null,
        int? clientId = null, object? host = null)
    {
        // The client id goes into both route values and context. With no id, both are empty.
        var values = clientId is { } id ? new Dictionary<string, string> { ["clientId"] = id.ToString() } : [];
        // Each query and header value becomes a one-item list, a null body becomes an empty body,
        // and the host defaults to `Panel`.
        return Plugin.HandleAsync(new PluginCall
        {
            Area = area,
            Method = method,
            Route = route,
            RouteValues = values,
            Context = values,
            Query = (query ?? new Dictionary<string, string>()).ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)[pair.Value]),
            Headers = (headers ?? new Dictionary<string, string>()).ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)[pair.Value]),
            Body = body is null ? ReadOnlyMemory<byte>.Empty : Encoding.UTF8.GetBytes(body),
            Host = host ?? Panel,
        }, CancellationToken.None);
    }

    /// <summary>Starts a connection and gives the address the merchant's browser returns to.</summary>
    public async Task<Uri> ConsentAsync(bool approve)
    {
        // The start reply carries the consent URL. `Intuit.Consent` plays the merchant's choice
        // and returns the redirect back to the plug-in.
        var start = await AdminAsync(PluginRouteMethod.Post, "/connection/start");
        return Intuit.Consent(new Uri(Json(start)["url"]!.GetValue<string>()), approve);
    }

    public Task<PluginReply> ReturnAsync(Uri back)
    {
        // Repeated query keys come back from `NameValueCollection` joined by commas, so each key
        // yields one string.
        var query = System.Web.HttpUtility.ParseQueryString(back.Query);
        return CallAsync(PluginArea.Public, PluginRouteMethod.Get, "/oauth/callback",
            query: query.AllKeys.ToDictionary(name => name!, name => query[name]!));
    }

    /// <summary>
    /// Runs the full approved consent round trip and requires the callback to answer 200.
    /// </summary>
    public async Task ConnectAsync() => Assert.Equal(200, (await ReturnAsync(await ConsentAsync(approve: true))).Status);

    public async Task MapAsync()
    {
        // Maps USD to income item "1" and deposit account "35"; `Invoice` defaults to USD, so
        // default invoices sync once this has run.
        var reply = await AdminAsync(PluginRouteMethod.Post, "/mappings", """{"currency":"USD","incomeItemId":"1","depositAccountId":"35"}""");
        Assert.Equal(200, reply.Status);
    }

    public Task EventAsync(BillingDocument document)
    {
        // The document is stored in `Panel` before the event so the plug-in can fetch its current
        // state. It goes through `Plugin.OnBillingDocumentEventAsync`, so exceptions such as
        // `SyncDeferredException` reach the test.
        Panel.Put(document, DateTimeOffset.UtcNow);
        return Plugin.OnBillingDocumentEventAsync(new BillingDocumentEvent(document), CancellationToken.None);
    }

    /// <summary>The client's invoice rows as the admin sees them.</summary>
    public async Task<JsonArray> RowsAsync(int clientId) =>
        Json(await AdminAsync(PluginRouteMethod.Get, "/clients/{clientId}/invoices", clientId: clientId))["items"]!.AsArray();

    /// <summary>
    /// `Single` throws unless exactly one row has the invoice id, so a duplicate or missing row
    /// fails the test here.
    /// </summary>
    public async Task<JsonObject> RowAsync(int clientId, int invoiceId) =>
        (JsonObject)(await RowsAsync(clientId)).Single(row => row!["invoiceId"]!.GetValue<int>() == invoiceId)!;

    /// <summary>
    /// Counts the records of one entity type, for example "Invoice", held by `IntuitServer`.
    /// </summary>
    public int Count(string entity) => Intuit.Books()[entity]!.AsArray().Count;

    public static JsonNode Json(PluginReply reply) => JsonNode.Parse(reply.Body.Span)!;

    public static string Text(PluginReply reply) => Encoding.UTF8.GetString(reply.Body.Span);

    /// <summary>A fault QuickBooks answers with.</summary>
    public static HttpResponseMessage Fault(HttpStatusCode status, string body = """{"Fault":{"Error":[{"code":"6000"}]}}""") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Defaults give an unpaid USD invoice for client 7 whose single line equals the total, for
    /// example 40 × 1 = 40. `Number` is the id as text.
    /// </summary>
    public static BillingDocument Invoice(int id, int clientId = 7, long version = 1, BillingDocumentStatus status = BillingDocumentStatus.Unpaid,
        decimal amount = 40m, string currency = "USD") => new()
    {
        Kind = BillingDocumentKind.Invoice,
        DocumentId = id,
        Version = version,
        Number = id.ToString(),
        Status = status,
        Currency = currency,
        Total = amount,
        IssuedAt = new DateTimeOffset(2026, 11, 2, 9, 0, 0, TimeSpan.Zero),
        Client = new BillingParty { ClientId = clientId, DisplayName = "Client " + clientId, Email = "c@example.test" },
        Lines = [new BillingLine { Description = "Hosting", Quantity = 1, UnitPrice = amount, NetAmount = amount }],
    };

    /// <summary>
    /// `reversal` marks a payment that undoes an earlier one rather than a new receipt.
    /// </summary>
    public static BillingPayment Payment(int id, decimal amount = 40m, bool reversal = false) =>
        new(id, amount, new DateTimeOffset(2026, 11, 3, 9, 0, 0, TimeSpan.Zero), reversal);

    public void Dispose() => Plugin.Dispose();

    /// <summary>The test's own handler in front of the Intuit stand-in.</summary>
    private sealed class Front(Harness harness) : DelegatingHandler(harness.Intuit)
    {
        /// <summary>
        /// A non-null reply from `Intercept` is returned without touching `IntuitServer`. A null
        /// falls through to the inner handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            harness.Intercept(request) is { } reply
                ? Task.FromResult(reply)
                : base.SendAsync(request, cancellationToken);
    }
}
