using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

#pragma warning disable CS1591

/// <summary>
/// One currency's QuickBooks targets.
/// </summary>
public sealed record CurrencyMapping
{
    /// <summary>The currency the targets belong to.</summary>
    public required string Currency { get; init; }

    /// <summary>The item charges of that currency are sold under.</summary>
    public required string IncomeItemId { get; init; }

    /// <summary>The account payments of that currency are deposited into.</summary>
    public required string DepositAccountId { get; init; }

    /// <summary>
    /// The tax code taken on every untaxed line. Optional: a mapping may leave it out.
    /// </summary>
    public string? UntaxedTaxCodeId { get; init; }
}

/// <summary>Reads and checks operator-entered mapping values.</summary>
public static class MappingInput
{
    private const int CurrencyLength = 3;
    private const int MaxTaxCodeLength = 16;

    /// <summary>Reads a 3-letter ISO code from a path segment, normalised to upper case.</summary>
    public static bool TryReadCurrency(string? text, out string currency)
    {
        currency = string.Empty;
        // This accepts any three ASCII letters. Accented letters fail, and "usd" becomes "USD".
        if (text is null || text.Length != CurrencyLength || !text.All(char.IsAsciiLetter))
        {
            return false;
        }

        currency = text.ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// Reads a currency's targets, or <c>null</c> when the body is not one. The two
    /// references may be strings or positive whole numbers, and are checked by the same
    /// shape rule the provider uses for any QuickBooks identifier, so a value this
    /// accepts is one a later request can actually carry.
    /// </summary>
    public static CurrencyMapping? Read(string currency, ReadOnlyMemory<byte> body)
    {
        JsonObject? root;
        try
        {
            // An empty body, or JSON that is not an object, such as an array, yields null rather
            // than throwing.
            root = body.IsEmpty ? null
                : JsonNode.Parse(body.Span) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }

        if (root is null)
        {
            return null;
        }

        var item = ReadId(root, "incomeItemId");
        var deposit = ReadId(root, "depositAccountId");
        // Read without going through ReadId: a tax code is checked by its own rule,
        // not as an entity id.
        var untaxed = ReadText(root, "untaxedTaxCodeId");
        // An empty string leaves the untaxed code out. It does not reject the body.
        var untaxedValue = string.IsNullOrEmpty(untaxed) ? null : untaxed;
        if (item is null || deposit is null || (untaxedValue is not null && !IsTaxCodeId(untaxedValue)))
        {
            return null;
        }

        return new CurrencyMapping
        {
            Currency = currency,
            IncomeItemId = item,
            DepositAccountId = deposit,
            UntaxedTaxCodeId = untaxedValue,
        };
    }

    /// <summary>
    /// An identifier an operator typed, which may be a JSON number rather than a string.
    /// </summary>
    private static string? ReadId(JsonObject root, string name)
    {
        var text = ReadText(root, name);
        return QuickBooksApi.IsEntityId(text)
            ? text
            : null;
    }

    private static string? ReadText(JsonObject root, string name)
    {
        // A missing property, JSON null, an object or an array all read as absent.
        if (root[name] is not JsonValue value)
        {
            return null;
        }

        // This succeeds only for JSON strings. Numbers fall through to the check below.
        if (value.TryGetValue<string>(out var text))
        {
            return text.Trim();
        }

        // Zero, negatives, fractions, booleans and numbers too big for long are all refused.
        if (!value.TryGetValue<long>(out var number) || number <= 0)
        {
            return null;
        }

        // The invariant culture keeps digits ungrouped, so 1234 becomes "1234".
        return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A tax code id: ASCII letters and digits only, at most sixteen of them.
    /// </summary>
    public static bool IsTaxCodeId(string text)
    {
        // Letters and digits only: "TAX" passes, while "TAX-1" and the empty string fail.
        if (text.Length is 0 or > MaxTaxCodeLength)
        {
            return false;
        }

        return text.All(char.IsAsciiLetterOrDigit);
    }
}
#pragma warning restore CS1591
