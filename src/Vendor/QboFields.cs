using System;
using System.Text.Json.Nodes;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Vendor;

/// <summary>
/// Reads the scalar fields of a QuickBooks Online entity.
/// </summary>
public static class QboFields
{
    /// <summary>The entity id field present on every entity.</summary>
    public const string Id = "Id";

    /// <summary>The optimistic-concurrency version.</summary>
    public const string SyncToken = "SyncToken";

    // Longer reads as a misbehaving reply rather than a long value.
    private const int MaxTextLength = 256;

    /// <summary>
    /// Reads <paramref name="name"/> as text.
    /// </summary>
    /// <returns>The value, or <see langword="null"/> when it is absent, not text, or oversized.</returns>
    public static string? Text(JsonObject entity, string name)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // A number, boolean, object or text over 256 characters reads as null, just like an absent
        // field. An empty string is returned as-is.
        return entity[name] is JsonValue value
            && value.TryGetValue<string>(out var text)
            && text.Length <= MaxTextLength
                ? text
                : null;
    }
}
