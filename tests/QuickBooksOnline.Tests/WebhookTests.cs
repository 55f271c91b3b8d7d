/*
 * Checks the public webhook route. A delivery is accepted only when its "Intuit-Signature" header
 * is the Base64 HMAC-SHA256 of the raw body, keyed with the configured verifier token. Repeats of
 * an accepted delivery are acknowledged again with an empty 200. When no verifier token is
 * configured the route answers 404.
 */
using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;

namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Tests;

public sealed class WebhookTests
{
    /// <summary>
    /// The signature is computed over these exact bytes, so any change here changes the expected
    /// header value.
    /// </summary>
    private const string Body = """{"eventNotifications":[{"realmId":"1","dataChangeEvent":{"entities":[{"name":"Invoice","id":"3"}]}}]}""";

    [Fact]
    public async Task SignedDeliveryIsTakenOnceAndAcknowledgedAgainWhileAForgedOneIsRefused()
    {
        using var host = new Harness();
        // HMAC-SHA256 keyed with the verifier's UTF-8 bytes over the UTF-8 body, then Base64.
        var signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Harness.Verifier), Encoding.UTF8.GetBytes(Body)));

        var first = await DeliverAsync(host, signature);
        var again = await DeliverAsync(host, signature);
        // A 32-byte value has the right length for an HMAC-SHA256 but does not match, so length
        // alone does not pass.
        var forged = await DeliverAsync(host, Convert.ToBase64String(new byte[32]));

        Assert.Equal((200, 0), (first.Status, first.Body.Length));
        Assert.Equal((200, 0), (again.Status, again.Body.Length));
        Assert.Equal(403, forged.Status);
        // A delivery with no signature header is refused just as a wrong one is.
        Assert.Equal(403, (await host.CallAsync(PluginArea.Public, PluginRouteMethod.Post, "/webhooks", Body)).Status);
    }

    [Fact]
    public async Task WithoutAVerifierTokenTheWebhookIsNotThere()
    {
        // With no verifier token the route itself is absent, so any signature gets 404 rather than
        // 403.
        using var host = new Harness(verifier: null);

        var reply = await DeliverAsync(host, "AAAA");

        Assert.Equal(404, reply.Status);
    }

    private static Task<PluginReply> DeliverAsync(Harness host, string signature) =>
        host.CallAsync(PluginArea.Public, PluginRouteMethod.Post, "/webhooks", Body,
            headers: new Dictionary<string, string> { ["Intuit-Signature"] = signature });
}
