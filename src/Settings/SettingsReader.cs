using Microsoft.Extensions.Configuration;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Settings;

#pragma warning disable CS1591

/// <summary>
/// Reads the plugin's connection settings from deployment configuration. Failure is a
/// host error rather than a business failure: a document cannot be recorded until the
/// operator fixes the configuration.
/// </summary>
public static class SettingsReader
{
    private const int MaxCredentialLength = 256;

    /// <summary>
    /// Reads and validates the settings. The secrets are trimmed but not otherwise
    /// inspected: they are strings Intuit issued and this plugin never parses them.
    /// </summary>
    public static QuickBooksSettings Read(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The checks run in this order, so with several settings missing only clientId is
        // reported.
        var clientId = ReadRequiredCredential(configuration, SettingKeys.ClientId);
        var clientSecret = ReadRequiredCredential(configuration, SettingKeys.ClientSecret);
        var verifier = ReadOptionalCredential(configuration, SettingKeys.WebhookVerifierToken);

        // The callback address is an Intuit registration constant: a different one
        // fails the token exchange with an opaque error rather than naming the cause.
        var redirectText = configuration[SettingKeys.PathOf(SettingKeys.RedirectUri)]?.Trim();
        if (!Uri.TryCreate(redirectText, UriKind.Absolute, out var redirectUri)
            || redirectUri.Scheme != Uri.UriSchemeHttps
            || redirectUri.UserInfo.Length > 0
            || redirectUri.Fragment.Length > 0)
        {
            throw new InvalidOperationException(
                $"The '{SettingKeys.RedirectUri}' setting must be an absolute https address " +
                "without user info or fragment.");
        }

        // The match is exact and case-sensitive after trimming. "Production" or a missing value
        // throws.
        var environment = configuration[SettingKeys.PathOf(SettingKeys.Environment)]?.Trim() switch
        {
            SettingKeys.ProductionValue => QuickBooksEnvironment.Production,
            SettingKeys.SandboxValue => QuickBooksEnvironment.Sandbox,
            _ => throw new InvalidOperationException(
                $"The '{SettingKeys.Environment}' setting must be " +
                $"'{SettingKeys.SandboxValue}' or '{SettingKeys.ProductionValue}'.")
        };

        return new QuickBooksSettings(clientId, clientSecret, redirectUri, verifier, environment);
    }

    /// <summary>
    /// A value that is blank after trimming counts as missing here.
    /// </summary>
    private static string ReadRequiredCredential(IConfiguration configuration, string key) =>
        ReadOptionalCredential(configuration, key)
        ?? throw new InvalidOperationException($"The '{key}' setting is required.");

    private static string? ReadOptionalCredential(IConfiguration configuration, string key)
    {
        var value = configuration[SettingKeys.PathOf(key)]?.Trim();
        // For the optional verifier token, blank and absent mean the same thing: no token.
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Intuit credentials are short ASCII tokens; anything else was pasted wrongly.
        if (value.Length > MaxCredentialLength || !value.All(IsVisibleAscii))
        {
            throw new InvalidOperationException(
                $"The '{key}' setting is not a valid Intuit credential.");
        }

        return value;
    }

    /// <summary>
    /// This accepts 0x21 through 0x7E only. Space, control characters and every non-ASCII character
    /// fail.
    /// </summary>
    private static bool IsVisibleAscii(char character) =>
        character is > ' ' and <= '~';
}
#pragma warning restore CS1591
