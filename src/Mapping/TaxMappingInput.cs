using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Mapping;

/// <summary>
/// Validation for tax-mapping input. Every rejection collapses to null here.
/// </summary>
public static class TaxMappingInput
{
    private const int MaxNameLength = 60;

    private const int MaxJurisdictionLength = 6; // BR-PR

    private const decimal MaxRate = 100m;

    /// <summary>
    /// The composite key alone, without a tax-code id, so it can be read for a
    /// request that carries no mapping body.
    /// </summary>
    public sealed record TaxKey(string Name, decimal Rate, string? Jurisdiction);

    /// <summary>Reads and validates a <c>PUT</c> body, or null to reject.</summary>
    public static TaxMapping? Read(ReadOnlyMemory<byte> body)
    {
        var taxCodeId = ReadMember(body, "taxCodeId")?.Trim();
        var key = ReadKey(body);
        // Any single failing field rejects the whole body, and the caller cannot tell which one
        // failed.
        if (key is null || taxCodeId is null || !MappingInput.IsTaxCodeId(taxCodeId))
            return null;

        return new TaxMapping
        {
            Name = key.Name,
            Rate = key.Rate,
            Jurisdiction = key.Jurisdiction,
            TaxCodeId = taxCodeId,
        };
    }

    /// <summary>Reads and validates just the composite key: name, rate, jurisdiction.</summary>
    public static TaxKey? ReadKey(ReadOnlyMemory<byte> body)
    {
        var name = ReadMember(body, "name")?.Trim();
        // Trimming comes first, so surrounding spaces do not count toward the 60-character limit
        // and a blank name is rejected as empty.
        if (name is not { Length: > 0 and <= MaxNameLength } || name.Any(char.IsControl))
            return null;

        var rateText = ReadMember(body, "rate");
        if (rateText is null
            || !decimal.TryParse(rateText, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var rate)
            || rate is < 0m or > MaxRate)
        {
            return null;
        }

        var jurisdiction = ReadMember(body, "jurisdiction")?.Trim();
        string? normalized = null;
        if (!string.IsNullOrEmpty(jurisdiction))
        {
            // Upper-casing before the check stores "br-pr" as "BR-PR". A blank value is treated as
            // no jurisdiction and stays null.
            normalized = jurisdiction.ToUpperInvariant();
            if (!IsJurisdiction(normalized))
                return null;
        }

        return new TaxKey(name, rate, normalized);
    }

    private static bool IsJurisdiction(string text)
    {
        if (text.Length is < 2 or > MaxJurisdictionLength || !char.IsAsciiLetterUpper(text[0])
            || !char.IsAsciiLetterUpper(text[1]))
        {
            return false;
        }

        // This accepts two letters alone ("BR") or two letters, a hyphen and one to three letters
        // or digits ("BR-PR"). "BR-" and "BRX" are rejected.
        return text.Length == 2
            || (text.Length >= 4 && text[2] == '-' &&
                text[3..].All(char.IsAsciiLetterOrDigit));
    }

    /// <summary>
    /// The value of member <c>name</c> as text: a JSON string as is, a JSON
    /// number in invariant form; anything else is absent.
    /// </summary>
    private static string? ReadMember(ReadOnlyMemory<byte> body, string name)
    {
        if (body.IsEmpty)
            return null;

        try
        {
            // Each member read parses the body again. JSON null, booleans, arrays and objects all
            // come back as absent. A JSON number such as 8.5 comes back as "8.5", so the rate
            // check handles numbers and strings alike.
            if (JsonNode.Parse(body.Span) is not JsonObject { } obj
                || obj[name] is not JsonValue value)
            {
                return null;
            }

            if (value.TryGetValue<string>(out var text))
                return text;
            if (value.TryGetValue<decimal>(out var number))
                return number.ToString(CultureInfo.InvariantCulture);

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
