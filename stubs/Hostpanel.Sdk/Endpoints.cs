// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the plug-in's routes, the call the panel makes
// and the reply it sends back, only the members the plug-in calls.
using System.Text.Json;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>Which side of the panel a route is served on.</summary>
public enum PluginArea
{
    /// <summary>The administration area, behind the panel's sign-in.</summary>
    Admin,

    /// <summary>Reachable without sign-in, such as an OAuth return or a webhook.</summary>
    Public,
}

/// <summary>The HTTP method of a plug-in route.</summary>
public enum PluginRouteMethod
{
    /// <summary>GET.</summary>
    Get,

    /// <summary>POST.</summary>
    Post,
}

/// <summary>A plug-in that serves routes through the panel.</summary>
public interface IPluginEndpoints
{
    /// <summary>Answers one call to one of the plug-in's routes.</summary>
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One request the panel routes to the plug-in.</summary>
public sealed record PluginCall
{
    /// <summary>The area the request came in on.</summary>
    public required PluginArea Area { get; init; }

    /// <summary>The request's method.</summary>
    public required PluginRouteMethod Method { get; init; }

    /// <summary>The route template that matched, such as <c>/clients/{clientId}/invoices</c>.</summary>
    public required string Route { get; init; }

    /// <summary>The values the template's placeholders matched.</summary>
    public IReadOnlyDictionary<string, string> RouteValues { get; init; } = new Dictionary<string, string>();

    /// <summary>What the panel knows of the page the request came from, such as its client id.</summary>
    public IReadOnlyDictionary<string, string> Context { get; init; } = new Dictionary<string, string>();

    /// <summary>The query string, each name with every value it was given.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Query { get; init; } = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>The request headers, each name with every value it was given.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; init; } = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>The raw request body.</summary>
    public ReadOnlyMemory<byte> Body { get; init; }

    /// <summary>The panel's services the plug-in was granted, tested for by interface.</summary>
    public object? Host { get; init; }
}

/// <summary>The plug-in's answer to a call.</summary>
public sealed class PluginReply
{
    /// <summary>Web defaults: camelCase names, the casing the plug-in's stores use too.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private PluginReply(int status, ReadOnlyMemory<byte> body, string? contentType)
    {
        Status = status;
        Body = body;
        ContentType = contentType;
    }

    /// <summary>The HTTP status.</summary>
    public int Status { get; }

    /// <summary>The content type, or null when there is no body.</summary>
    public string? ContentType { get; }

    /// <summary>The body bytes.</summary>
    public ReadOnlyMemory<byte> Body { get; }

    /// <summary>A JSON body of <paramref name="value"/>, serialized by its runtime type.</summary>
    public static PluginReply Json(object value, int status)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(status, JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), JsonOptions), "application/json; charset=utf-8");
    }

    /// <summary>An error reply whose JSON body names the problem by its code.</summary>
    public static PluginReply Problem(int status, string code) =>
        new(status, JsonSerializer.SerializeToUtf8Bytes(new { error = code }, JsonOptions), "application/problem+json; charset=utf-8");

    /// <summary>204 with no body.</summary>
    public static PluginReply NoContent() => new(204, ReadOnlyMemory<byte>.Empty, null);

    /// <summary>A body of exact bytes under the given content type.</summary>
    public static PluginReply Raw(int status, ReadOnlyMemory<byte> body, string contentType) => new(status, body, contentType);
}
