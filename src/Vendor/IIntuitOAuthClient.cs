namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>The Intuit identity calls the connection and the session make.</summary>
public interface IIntuitOAuthClient
{
    /// <summary>Exchanges the authorisation code the merchant returned with for a grant's tokens.</summary>
    Task<TokenSet> ExchangeCodeAsync(string code, CancellationToken ct);

    /// <summary>Renews the grant's tokens with its refresh token.</summary>
    Task<TokenSet> RefreshAsync(string refreshToken, CancellationToken ct);

    /// <summary>Revokes the grant the refresh token belongs to.</summary>
    Task RevokeAsync(string refreshToken, CancellationToken ct);
}
