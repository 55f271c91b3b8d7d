using System;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>One grant exchange: the bearer token, its renewal, and when each runs out.</summary>
public sealed record TokenSet(
    [property: SecretMember] string AccessToken,
    [property: SecretMember] string RefreshToken,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset RefreshExpiresAt);
