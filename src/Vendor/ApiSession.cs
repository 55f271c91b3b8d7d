using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>A grant resolved for one API call: the company realm and its bearer token.</summary>
public sealed record ApiSession(string RealmId,
    [property: SecretMember] string AccessToken);
