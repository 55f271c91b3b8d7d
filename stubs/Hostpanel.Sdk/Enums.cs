// Stand-in for the panel's plugin SDK (Hostpanel.Sdk): the enumerations the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The kinds of billing document the panel keeps.</summary>
public enum BillingDocumentKind
{
    /// <summary>A client invoice.</summary>
    Invoice,

    /// <summary>A quote, which bills nothing.</summary>
    Quote,
}

/// <summary>Where a billing document stands.</summary>
public enum BillingDocumentStatus
{
    /// <summary>Issued and not paid in full.</summary>
    Unpaid,

    /// <summary>Paid in full.</summary>
    Paid,

    /// <summary>Cancelled.</summary>
    Cancelled,

    /// <summary>Paid, then refunded.</summary>
    Refunded,
}

/// <summary>A plug-in's health as the panel shows it.</summary>
public enum PluginHealth
{
    /// <summary>Working.</summary>
    Operational,

    /// <summary>Not working; the report says why.</summary>
    Failed,
}
