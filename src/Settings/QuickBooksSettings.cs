using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Settings;

#pragma warning disable CS1591

/// <summary>
/// The operator-supplied credentials for the Intuit application, read from deployment
/// configuration rather than entered in the administration area. Nothing in it is
/// business data, and the three secrets are kept out of its printed form.
/// </summary>
public sealed partial record QuickBooksSettings(
    [property: SecretMember]
    string ClientId,
    [property: SecretMember]
    string ClientSecret,
    Uri RedirectUri,
    [property: SecretMember]
    string? WebhookVerifierToken,
    QuickBooksEnvironment Environment);

/// <summary>The configuration keys, shared by the reader and the administration pages.</summary>
public static class SettingKeys
{
    /// <summary>The plugin's identifier, and so the key prefix.</summary>
    public const string PluginId = "quickbooks-online";

    /// <summary>The OAuth application identifier.</summary>
    public const string ClientId = "clientId";

    /// <summary>The OAuth application secret.</summary>
    public const string ClientSecret = "clientSecret";

    /// <summary>The registered callback address.</summary>
    public const string RedirectUri = "redirectUri";

    /// <summary>The signature-verification token. Optional.</summary>
    public const string WebhookVerifierToken = "webhookVerifierToken";

    /// <summary>The chosen QuickBooks environment.</summary>
    public const string Environment = "environment";

    /// <summary>The configured value for <see cref="Environment"/> selecting the test company.</summary>
    public const string SandboxValue = "sandbox";

    /// <summary>The configured value for <see cref="Environment"/> selecting live books.</summary>
    public const string ProductionValue = "production";

    /// <summary>The configuration path of a setting.</summary>
    public static string PathOf(string key) =>
        $"integration:{PluginId}:{key}";
}
#pragma warning restore CS1591
