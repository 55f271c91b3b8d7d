// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the plug-in's health report.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plug-in that reports its health to the panel.</summary>
public interface IPluginStatus
{
    /// <summary>The plug-in's health now.</summary>
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

/// <summary>A health reading, with a message when something is wrong.</summary>
public sealed record PluginStatusReport(PluginHealth Health, string? Message = null);
