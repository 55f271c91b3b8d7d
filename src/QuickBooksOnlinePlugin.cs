/*
 * Serves the plugin's admin and public routes and mirrors panel billing events into QuickBooks
 * Online. The three constructors chain together. The public one reads settings and builds one
 * VendorHttp, the private one builds the OAuth and API clients over it, and the internal one wires
 * every store and service over the same IPluginStore. HandleAsync dispatches each call to a
 * connection, mapping, back-fill, client-sync or webhook service. Billing events go straight to
 * ClientSync. Health is read from the connection state, and Dispose releases the session.
 */
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Connection;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Endpoints;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Security;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Settings;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Sync;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Webhooks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline;

/// <summary>
/// Mirrors Hostpanel client invoices into a QuickBooks Online company as invoices. The panel's
/// own invoices remain the financial record.
/// </summary>
public sealed class QuickBooksOnlinePlugin : IPluginEndpoints, IAccountingSyncPlugin, IPluginStatus, IDisposable
{
    /// <summary>
    /// Handed to the single VendorHttp that the OAuth client and the QuickBooks API client share.
    /// </summary>
    private static readonly TimeSpan VendorTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Kept as ints because the PluginReply factories below take the status as a number.
    /// </summary>
    private const int StatusBadRequest = (int)HttpStatusCode.BadRequest;
    private const int StatusForbidden = (int)HttpStatusCode.Forbidden;
    private const int StatusNotFound = (int)HttpStatusCode.NotFound;
    private const int StatusNotImplemented = (int)HttpStatusCode.NotImplemented;
    private const int StatusOk = (int)HttpStatusCode.OK;
    /// <summary>
    /// Content type for the two non-JSON replies: the OAuth callback page and the empty webhook
    /// acknowledgement.
    /// </summary>
    private const string PlainText = "text/plain; charset=utf-8";

    private readonly ConnectionService _connection;
    private readonly QuickBooksSession _session;
    private readonly MappingStore _mappings;
    private readonly TaxMappingStore _taxMappings;
    private readonly ClientSync _clients;
    private readonly Backfill _backfill;
    private readonly WebhookReceiver _webhooks;

    /// <summary>Builds the plugin for the plugin worker.</summary>
    public QuickBooksOnlinePlugin(IConfiguration configuration, IPluginStore store,
        IPanelTransport transport, ILogger<QuickBooksOnlinePlugin> logger)
        : this(SettingsReader.Read(configuration), store,
            new VendorHttp(transport, TimeProvider.System, VendorTimeout), logger)
    {
    }

    /// <summary>
    /// Builds both Intuit clients over the same VendorHttp. The API origin comes from
    /// settings.Environment, and the OAuth client gets the client credentials and redirect URI from
    /// settings.
    /// </summary>
    private QuickBooksOnlinePlugin(QuickBooksSettings settings, IPluginStore store, VendorHttp http,
        ILogger logger)
        : this(settings, store,
            new IntuitOAuthClient(http, settings.ClientId, settings.ClientSecret, settings.RedirectUri,
                IntuitEndpoints.Token, IntuitEndpoints.Revoke, TimeProvider.System),
            new QuickBooksApi(http, IntuitEndpoints.ApiOrigin(settings.Environment)),
            TimeProvider.System, logger)
    {
    }

    /// <summary>Assembles the plugin from already-built parts. Internal so tests do not need transport.</summary>
    internal QuickBooksOnlinePlugin(QuickBooksSettings settings, IPluginStore store,
        IIntuitOAuthClient oauth, IQuickBooksApi api, TimeProvider timeProvider, ILogger logger)
    {
        // Every dependency is checked before any store or service is built, so a null argument
        // fails construction instead of failing later inside one of the services.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(oauth);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        // One ConnectionStore instance is shared by the session and the connection service, so a
        // connect or disconnect through the admin routes is seen by the session that sync uses.
        // Its TokenProtector is built from the client secret.
        ConnectionStore connections = new(store, new TokenProtector(settings.ClientSecret));
        _session = new QuickBooksSession(connections, oauth, timeProvider, logger);
        _connection = new ConnectionService(connections, new OAuthStateStore(store, timeProvider), oauth,
            settings.ClientId, settings.RedirectUri, timeProvider, logger);
        _mappings = new MappingStore(store);
        _taxMappings = new TaxMappingStore(store);

        // The same SyncRecordStore is given to CustomerSync, InvoiceSync and ClientSync, so all
        // three read and write one set of sync records.
        SyncRecordStore records = new(store);
        // The services nest in layers: CustomerSync feeds InvoiceSync, InvoiceSync is wrapped by
        // ClientSync, and ClientSync is wrapped by Backfill. Routes and billing events reach the
        // sync only through ClientSync or Backfill.
        InvoiceSync invoices = new(_session, api, new CustomerSync(_session, api, records), _mappings,
            _taxMappings, records, new InstanceIdentity(store), timeProvider, logger);
        _clients = new ClientSync(invoices, records, logger);
        _backfill = new Backfill(_clients, new BackfillStore(store), timeProvider, logger);
        // WebhookVerifierToken may be null. The receiver then reports Disabled, and the webhook
        // route answers 404.
        _webhooks = new WebhookReceiver(store, settings.WebhookVerifierToken, timeProvider, logger);
    }

    /// <inheritdoc />
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        // Only the call itself is checked here. Each handler below does its own validation and
        // answers 400, 403, 404 or 501 without throwing.
        ArgumentNullException.ThrowIfNull(call);

        // Matches area, method and route together, and routes are compared as literal templates
        // such as "/clients/{clientId}/invoices"; the concrete id is read from the call later. Any
        // combination not listed, including a known path with the wrong method or area, falls
        // through to 404 route_not_found.
        return (call.Area, call.Method, call.Route) switch
        {
            (PluginArea.Admin, PluginRouteMethod.Get, "/connection") => PluginReply.Json(await _connection.DescribeAsync(ct), StatusOk),
            (PluginArea.Admin, PluginRouteMethod.Post, "/connection/start") => await StartConnectionAsync(ct),
            (PluginArea.Admin, PluginRouteMethod.Post, "/connection/disconnect") => await DisconnectAsync(ct),
            (PluginArea.Admin, PluginRouteMethod.Get, "/mappings") => PluginReply.Json(new { items = await _mappings.ListAsync(ct) }, StatusOk),
            (PluginArea.Admin, PluginRouteMethod.Post, "/mappings") => await SetMappingAsync(call, ct),
            (PluginArea.Admin, PluginRouteMethod.Post, "/mappings/remove") => await RemoveMappingAsync(call, ct),
            (PluginArea.Admin, PluginRouteMethod.Get, "/tax-mappings") => PluginReply.Json(new { items = await _taxMappings.ListAsync(ct) }, StatusOk),
            (PluginArea.Admin, PluginRouteMethod.Post, "/tax-mappings") => await SetTaxMappingAsync(call, ct),
            (PluginArea.Admin, PluginRouteMethod.Post, "/tax-mappings/remove") => await RemoveTaxMappingAsync(call, ct),
            (PluginArea.Admin, PluginRouteMethod.Get, "/backfill") => await DescribeBackfillAsync(ct),
            (PluginArea.Admin, PluginRouteMethod.Post, "/backfill") => await RunBackfillAsync(call, full: false, ct),
            (PluginArea.Admin, PluginRouteMethod.Post, "/backfill/full") => await RunBackfillAsync(call, full: true, ct),
            (PluginArea.Admin, PluginRouteMethod.Get, "/clients/{clientId}/invoices") => await DescribeClientAsync(call, ct),
            (PluginArea.Admin, PluginRouteMethod.Post, "/clients/{clientId}/sync") => await SyncClientAsync(call, onlyInvoice: false, ct),
            (PluginArea.Admin, PluginRouteMethod.Post, "/clients/{clientId}/retry") => await SyncClientAsync(call, onlyInvoice: true, ct),
            (PluginArea.Public, PluginRouteMethod.Get, "/oauth/callback") => await CompleteConnectionAsync(call, ct),
            (PluginArea.Public, PluginRouteMethod.Post, "/webhooks") => await ReceiveWebhookAsync(call, ct),
            _ => PluginReply.Problem(StatusNotFound, "route_not_found")
        };
    }

    /// <inheritdoc />
    public Task OnBillingDocumentEventAsync(BillingDocumentEvent billingEvent, CancellationToken ct)
    {
        // Unlike the admin sync routes, events are not checked here for billing-documents access.
        // They are handed to ClientSync as they come.
        ArgumentNullException.ThrowIfNull(billingEvent);
        return _clients.HandleEventAsync(billingEvent, ct);
    }

    /// <inheritdoc />
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        // Health depends only on whether a company is connected. Sync failures do not change it.
        ConnectionView state = await _connection.DescribeAsync(ct);
        return state.Connected
            ? new PluginStatusReport(PluginHealth.Operational)
            : new PluginStatusReport(PluginHealth.Failed, "QuickBooks Online is not connected.");
    }

    /// <inheritdoc />
    public void Dispose() => _session.Dispose();

    /// <summary>Redirects the administrator to Intuit's consent screen.</summary>
    private async Task<PluginReply> StartConnectionAsync(CancellationToken ct)
    {
        // The consent URL is returned in a JSON body for the admin panel to open, rather than as
        // an HTTP redirect.
        Uri authorize = await _connection.StartAsync(ct);
        return PluginReply.Json(new ConnectionStartView(authorize.AbsoluteUri), StatusOk);
    }

    /// <summary>Erases the company token and revokes the grant at Intuit.</summary>
    private async Task<PluginReply> DisconnectAsync(CancellationToken ct)
    {
        // Succeeds with 204 once the connection service finishes. Any failure it throws propagates
        // out of the route.
        await _connection.DisconnectAsync(ct);
        return PluginReply.NoContent();
    }

    /// <summary>
    /// Where Intuit sends the administrator back after consent. The reply is plain text rather than
    /// JSON, so the window Intuit opens is readable at its own address in either outcome.
    /// </summary>
    private async Task<PluginReply> CompleteConnectionAsync(PluginCall call, CancellationToken ct)
    {
        // The error parameter is passed along with code, state and realmId, so the connection
        // service can tell a declined consent from a forged or stale link.
        ConnectOutcome outcome = await _connection.CompleteAsync(
            RequestReader.ReadQuery(call, "code"),
            RequestReader.ReadQuery(call, "state"),
            RequestReader.ReadQuery(call, "realmId"),
            RequestReader.ReadQuery(call, "error"),
            ct);

        (int status, string message) = outcome switch
        {
            ConnectOutcome.Connected => (StatusOk, "QuickBooks Online is connected. You can close this tab."),
            ConnectOutcome.Declined => (StatusOk, "Access to QuickBooks Online was not granted. You can close this tab."),
            ConnectOutcome.ExchangeFailed => (StatusOk, "QuickBooks Online did not confirm the connection. Start it again from the admin panel."),
            _ => (StatusBadRequest, "This link is not valid or has expired. Start the connection again from the admin panel.")
        };

        // Declined and ExchangeFailed still answer 200, because the page is addressed to the
        // administrator. Only an outcome outside the three named ones answers 400.
        return PluginReply.Raw(status, Encoding.UTF8.GetBytes(message), PlainText);
    }

    /// <summary>Stores a currency mapping.</summary>
    private async Task<PluginReply> SetMappingAsync(PluginCall call, CancellationToken ct)
    {
        // The currency is validated first, and the currency it yields is passed to
        // MappingInput.Read together with the body. A bad currency or an unreadable mapping both
        // give 400 invalid_request.
        if (!MappingInput.TryReadCurrency(RequestReader.ReadBodyText(call.Body, "currency"), out string currency)
            || MappingInput.Read(currency, call.Body) is not { } mapping)
        {
            return PluginReply.Problem(StatusBadRequest, "invalid_request");
        }

        // The reply echoes the mapping as parsed, so the admin sees exactly what was stored.
        await _mappings.SetAsync(mapping, ct);
        return PluginReply.Json(mapping, StatusOk);
    }

    /// <summary>Takes a currency off the mapping list.</summary>
    private async Task<PluginReply> RemoveMappingAsync(PluginCall call, CancellationToken ct)
    {
        // Removal needs only a valid currency. No other body field is read.
        if (!MappingInput.TryReadCurrency(RequestReader.ReadBodyText(call.Body, "currency"), out string currency))
        {
            return PluginReply.Problem(StatusBadRequest, "invalid_request");
        }

        // RemoveAsync returning false means no mapping existed for that currency, which is
        // reported as 404, not as success.
        return await _mappings.RemoveAsync(currency, ct) ? PluginReply.NoContent() : PluginReply.Problem(StatusNotFound, "mapping_not_found");
    }

    /// <summary>Stores how one tax line is sent to QuickBooks.</summary>
    private async Task<PluginReply> SetTaxMappingAsync(PluginCall call, CancellationToken ct)
    {
        // A null from TaxMappingInput.Read covers every malformed body and gives 400.
        if (TaxMappingInput.Read(call.Body) is not { } mapping)
        {
            return PluginReply.Problem(StatusBadRequest, "invalid_request");
        }

        await _taxMappings.SetAsync(mapping, ct);
        return PluginReply.Json(mapping, StatusOk);
    }

    /// <summary>Takes a tax line off the mapping list.</summary>
    private async Task<PluginReply> RemoveTaxMappingAsync(PluginCall call, CancellationToken ct)
    {
        // A tax mapping is identified by name, rate and jurisdiction together, so all three must
        // be readable before removal is attempted.
        if (TaxMappingInput.ReadKey(call.Body) is not { } key)
        {
            return PluginReply.Problem(StatusBadRequest, "invalid_request");
        }

        // False means no mapping matched all three parts of the key, and the reply is 404
        // tax_mapping_not_found.
        bool removed = await _taxMappings.RemoveAsync(key.Name, key.Rate, key.Jurisdiction, ct);
        return removed ? PluginReply.NoContent() : PluginReply.Problem(StatusNotFound, "tax_mapping_not_found");
    }

    /// <summary>Reads how far aggregate back-fill has reached, as the admin is shown it.</summary>
    private async Task<PluginReply> DescribeBackfillAsync(CancellationToken ct)
    {
        // A run is under way while the checkpoint holds its start.
        BackfillCheckpoint checkpoint = await _backfill.DescribeAsync(ct);
        // The view exposes a running flag derived from the checkpoint instead of the raw start
        // time, together with how far the run has reached and when it last ran.
        return PluginReply.Json(
            new BackfillView(checkpoint.CompletedUpTo, checkpoint.RunStartedAt is not null, checkpoint.LastRunAt), StatusOk);
    }

    /// <summary>Syncs every existing client. Refused unless the plugin was granted billing-documents access.</summary>
    private async Task<PluginReply> RunBackfillAsync(PluginCall call, bool full, CancellationToken ct)
    {
        // Two cases are kept apart. A host object that does not offer the billing-documents API
        // gives 501. A host that offers it but refuses access throws PluginHostAccessException,
        // which gives 403.
        if (call.Host is not IPluginHostBillingDocumentsApi billingDocuments)
        {
            return PluginReply.Problem(StatusNotImplemented, "billing_documents_unavailable");
        }

        try
        {
            // The full flag tells the back-fill whether to do a full run. The result it returns is
            // sent as the JSON body.
            return PluginReply.Json(await _backfill.RunAsync(billingDocuments, full, ct), StatusOk);
        }
        catch (PluginHostAccessException)
        {
            return PluginReply.Problem(StatusForbidden, "billing_documents_not_allowed");
        }
    }

    /// <summary>Shows a client's invoices and where each one stands.</summary>
    private async Task<PluginReply> DescribeClientAsync(PluginCall call, CancellationToken ct)
    {
        // A client id that cannot be read from the call is answered as 403 client_mismatch rather
        // than 400.
        if (!RequestReader.TryReadClientId(call, out int clientId))
        {
            return PluginReply.Problem(StatusForbidden, "client_mismatch");
        }

        return PluginReply.Json(new { items = await _clients.DescribeAsync(clientId, ct) }, StatusOk);
    }

    /// <summary>
    /// Syncs one of the client's invoices, or all of them. Refused unless the plugin was granted
    /// billing-documents access, because it has to read the panel's record of what the client owes.
    /// </summary>
    private async Task<PluginReply> SyncClientAsync(PluginCall call, bool onlyInvoice, CancellationToken ct)
    {
        if (!RequestReader.TryReadClientId(call, out int clientId))
        {
            return PluginReply.Problem(StatusForbidden, "client_mismatch");
        }

        // Null means every invoice of the client. The retry route narrows it to the one id from
        // the body.
        int? invoiceId = null;
        if (onlyInvoice)
        {
            // The body is checked before host access, so a retry without a valid invoiceId gets
            // 400 even on a host that lacks billing-documents access.
            if (!RequestReader.TryReadBodyId(call.Body, "invoiceId", out int id))
            {
                return PluginReply.Problem(StatusBadRequest, "invalid_request");
            }

            invoiceId = id;
        }

        if (call.Host is not IPluginHostBillingDocumentsApi billingDocuments)
        {
            return PluginReply.Problem(StatusNotImplemented, "billing_documents_unavailable");
        }

        try
        {
            ClientSyncReport? report = await _clients.SyncClientAsync(clientId, billingDocuments, invoiceId, ct);
            // A null report is taken to mean the requested invoice was not found for this client,
            // and it becomes 404.
            return report is null
                ? PluginReply.Problem(StatusNotFound, "invoice_not_found")
                : PluginReply.Json(report, StatusOk);
        }
        catch (PluginHostAccessException)
        {
            return PluginReply.Problem(StatusForbidden, "billing_documents_not_allowed");
        }
    }

    /// <summary>
    /// The inbound webhook. Intuit requires a 2xx and no body on success. A missing verifier answers
    /// 404 so a plugin with no webhook configured is indistinguishable from one that is not there.
    /// </summary>
    private async Task<PluginReply> ReceiveWebhookAsync(PluginCall call, CancellationToken ct)
    {
        // The body is passed as the raw bytes of the call, and the signature header is passed as
        // read, for the receiver's signature check.
        WebhookOutcome outcome = await _webhooks.ReceiveAsync(
            call.Body, RequestReader.ReadHeader(call, WebhookSignature.HeaderName), ct);

        // A redelivery is acknowledged exactly like a first delivery, with 200 and an empty body.
        // InvalidSignature, and any outcome not named here, gives 403.
        return outcome switch
        {
            WebhookOutcome.Accepted or WebhookOutcome.Duplicate => PluginReply.Raw(StatusOk, ReadOnlyMemory<byte>.Empty, PlainText),
            WebhookOutcome.Disabled => PluginReply.Problem(StatusNotFound, "webhooks_disabled"),
            _ => PluginReply.Problem(StatusForbidden, "invalid_signature")
        };
    }
}
