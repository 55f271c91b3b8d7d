namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

/// <summary>
/// A stored local → QBO tax-code mapping. The composite key is deliberately
/// name + rate + jurisdiction: two line taxes can share a display name while
/// carrying different rates or jurisdictions.
/// </summary>
public sealed record TaxMapping
{
    /// <summary>The tax name.</summary>
    public required string Name { get; init; }

    /// <summary>The effective line rate.</summary>
    public required decimal Rate { get; init; }

    /// <summary>Jurisdiction code such as <c>BR-PR</c>; compared case-insensitively.</summary>
    public string? Jurisdiction { get; init; }

    /// <summary>The mapped QuickBooks tax-code id.</summary>
    public required string TaxCodeId { get; init; }

    /// <summary>True when this mapping is the one stored under that composite key.</summary>
    public bool Matches(string name, decimal rate, string? jurisdiction) =>
        string.Equals(Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)
        && Rate == rate
        && string.Equals(Normalize(Jurisdiction), Normalize(jurisdiction), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty and blank jurisdictions all become empty, so a mapping saved without one matches
    /// a lookup passing null, "" or "  ". Rate uses decimal equality, so 5.0m matches 5m.
    /// </summary>
    private static string Normalize(string? jurisdiction) => jurisdiction?.Trim() ?? string.Empty;
}
