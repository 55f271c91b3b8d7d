using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Endpoints;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Endpoints;

/// <summary>
/// Reads ids, body members, query values and headers from a plugin call.
/// </summary>
public static class RequestReader
{
    /// <summary>
    /// The client id, accepted only when the call's context and its route carry
    /// the same positive value.
    /// </summary>
    public static bool TryReadClientId(PluginCall call, out int clientId)
    {
        ArgumentNullException.ThrowIfNull(call);

        clientId = 0;
        // The raw texts must match exactly before parsing. So context "42" and route "042" are
        // rejected even though they are the same number.
        return call.Context.TryGetValue("clientId", out var fromContext)
            && call.RouteValues.TryGetValue("clientId", out var fromRoute)
            && string.Equals(fromContext, fromRoute, StringComparison.Ordinal)
            && TryParseId(fromContext, out clientId);
    }

    /// <summary>A positive id from a JSON number or a numeric JSON string.</summary>
    public static bool TryReadBodyId(ReadOnlyMemory<byte> body, string name, out int value)
    {
        value = 0;
        if (ReadBodyMember(body, name) is not JsonValue member)
            return false;

        // A fractional or out-of-range JSON number fails here and also fails the string read
        // below, so it is rejected.
        if (member.TryGetValue<int>(out var number))
        {
            value = number;
            // value holds the number even when false is returned for zero or a negative, so only
            // the return value says it is usable.
            return number > 0;
        }

        // Trimming is needed because NumberStyles.None rejects whitespace. " 7 " is accepted,
        // while "+7" and "7.0" are not.
        return member.TryGetValue<string>(out var text) && TryParseId(text.Trim(), out value);
    }

    /// <summary>A trimmed JSON string member, or null when absent or not a string.</summary>
    public static string? ReadBodyText(ReadOnlyMemory<byte> body, string name)
    {
        if (ReadBodyMember(body, name) is not JsonValue member
            || !member.TryGetValue<string>(out var text))
        {
            return null;
        }

        return text.Trim();
    }

    /// <summary>A query value, or null when absent or given more than once.</summary>
    public static string? ReadQuery(PluginCall call, string name)
    {
        ArgumentNullException.ThrowIfNull(call);

        if (!call.Query.TryGetValue(name, out var values) || values.Count != 1)
            return null;

        return values[0];
    }

    /// <summary>The first value of a header, matched case-insensitively.</summary>
    public static string? ReadHeader(PluginCall call, string name)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Keys differing only in case are all searched, and the first value in enumeration order
        // wins.
        return call.Headers
            .Where(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            .SelectMany(pair => pair.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Digits only. Zero is rejected by the positivity test, and values above int.MaxValue fail to
    /// parse.
    /// </summary>
    private static bool TryParseId(string? text, out int id) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;

    private static JsonNode? ReadBodyMember(ReadOnlyMemory<byte> body, string name)
    {
        if (body.IsEmpty)
            return null;

        try
        {
            // A body that is an array, a scalar or malformed JSON gives null, the same as a
            // missing member.
            return (JsonNode.Parse(body.Span) as JsonObject)?[name];
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
