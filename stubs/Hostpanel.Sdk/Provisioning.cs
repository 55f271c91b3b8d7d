// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the panel's outbound HTTP transport.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel's way out to the network, handed to the plug-in.</summary>
public interface IPanelTransport
{
    /// <summary>A client for one request; the caller disposes it.</summary>
    HttpClient CreateClient();
}
