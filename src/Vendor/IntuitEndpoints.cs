using System;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Settings;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>Intuit Identity endpoints and the API minor version this integration uses.</summary>
/// <remarks>Fixed vendor URLs.</remarks>
public static class IntuitEndpoints
{
    /// <summary>The Intuit platform's OAuth consent page.</summary>
    public static readonly Uri Authorize = new("https://appcenter.intuit.com/connect/oauth2");

    /// <summary>The Intuit platform's token endpoint, for code exchange and renewal alike.</summary>
    public static readonly Uri Token = new("https://oauth.platform.intuit.com/oauth2/v1/tokens/bearer");

    /// <summary>The Intuit platform's token revocation endpoint.</summary>
    public static readonly Uri Revoke = new("https://developer.api.intuit.com/v2/oauth2/tokens/revoke");

    /// <summary>The QuickBooks Online API origin for an Intuit environment.</summary>
    public static Uri ApiOrigin(QuickBooksEnvironment environment) => environment switch
    {
        QuickBooksEnvironment.Sandbox => SandboxApi,
        QuickBooksEnvironment.Production => ProductionApi,
        _ => throw new ArgumentOutOfRangeException(nameof(environment), environment, "Unknown environment.")
    };

    /// <summary>
    /// The trailing slash makes this base a directory, so QuickBooksApi's relative "v3/company/..."
    /// path resolves beneath it.
    /// </summary>
    private static readonly Uri ProductionApi = new("https://quickbooks.api.intuit.com/");
    /// <summary>
    /// ApiOrigin reads these fields only after type initialisation has set every static field, so
    /// declaring them below it is harmless.
    /// </summary>
    private static readonly Uri SandboxApi = new("https://sandbox-quickbooks.api.intuit.com/");

    /// <summary>The single OAuth scope this integration requests: accounting data.</summary>
    public const string AccountingScope = "com.intuit.quickbooks.accounting";

    /// <summary>The API minor version sent with every call.</summary>
    public const string MinorVersion = "75";
}
