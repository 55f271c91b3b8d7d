namespace Renrelia.Hostpanel.Plugins.QuickBooksOnline.Webhooks;

/// <summary>What became of one webhook delivery.</summary>
public enum WebhookOutcome
{
    /// <summary>Signed correctly and recorded.</summary>
    Accepted,

    /// <summary>Signed correctly, and seen before.</summary>
    Duplicate,

    /// <summary>No verifier token is configured, so no delivery is taken.</summary>
    Disabled,

    /// <summary>The signature did not match the body.</summary>
    InvalidSignature,
}
