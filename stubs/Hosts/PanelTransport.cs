// Stand-in for the panel's outbound transport: every client it makes hands its requests to one given
// handler (the Intuit stand-in, in the example and the tests). Never used by the plug-in's own code.
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Hosts;

/// <summary>The panel's transport, over one handler.</summary>
public sealed class PanelTransport(HttpMessageHandler handler) : IPanelTransport
{
    /// <inheritdoc />
    public HttpClient CreateClient() => new(handler, disposeHandler: false);
}
